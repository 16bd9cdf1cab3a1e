// Stands in for the Background Jobs service's job update message (Platform.BackgroundJobs.Contracts).
using MediatR;
using Platform.BackgroundJobs.App.Client;

namespace Platform.BackgroundJobs.Contracts;

/// <summary>
/// Null fields leave the job's value as it is.
/// </summary>
public sealed record JobUpdatedEvent(Guid JobId, JobStatusOfJobs? Status, ulong? FragmentsProcessed, string? Error) : INotification
{
    public static JobUpdatedEvent Start(Guid jobId) => new(jobId, JobStatusOfJobs.InProgress, null, null);

    public static JobUpdatedEvent Failed(Guid jobId, string error) => new(jobId, JobStatusOfJobs.Failed, null, error);

    public static JobUpdatedEvent UpdateFragments(Guid jobId, ulong fragmentsProcessed) => new(jobId, null, fragmentsProcessed, null);

    public static JobUpdatedEvent Done(Guid jobId) => new(jobId, JobStatusOfJobs.Done, null, null);
}
