// Stands in for the Background Jobs service's message that attaches an item to a job (Platform.BackgroundJobs.Contracts).
using MediatR;

namespace Platform.BackgroundJobs.Contracts;

public sealed record JobItemCreateEvent(Guid JobId, string ItemType, string Value) : INotification;
