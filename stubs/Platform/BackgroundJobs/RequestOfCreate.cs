// Stands in for the Background Jobs service's create request (Platform.BackgroundJobs.App.Client).
namespace Platform.BackgroundJobs.App.Client;

public sealed class RequestOfCreate
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? CreatedBy { get; set; }
    public ulong FragmentsProcessed { get; set; }
}
