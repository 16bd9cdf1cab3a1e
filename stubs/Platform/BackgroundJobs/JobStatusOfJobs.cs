// Stands in for the Background Jobs service's job status (Platform.BackgroundJobs.App.Client).
namespace Platform.BackgroundJobs.App.Client;

public enum JobStatusOfJobs
{
    Pending,
    InProgress,
    Done,
    Failed
}
