// Stands in for the Background Jobs service's job (Platform.BackgroundJobs.App.Client): its status, progress and items.
namespace Platform.BackgroundJobs.App.Client;

public sealed class JobOfJobs
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? CreatedBy { get; set; }
    public JobStatusOfJobs Status { get; set; }
    public ulong FragmentsProcessed { get; set; }
    public string? Error { get; set; }
    public List<JobItemOfJobs> Items { get; } = [];
}

public sealed record JobItemOfJobs(string Type, string Value);
