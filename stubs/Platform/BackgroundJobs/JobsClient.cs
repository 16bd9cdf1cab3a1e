// Stands in for the Background Jobs service's client (Platform.BackgroundJobs.App.Client): jobs are kept in memory;
// JobUpdatedEvent and JobItemCreateEvent change them. Every change is logged.
using System.Collections.Concurrent;
using Core.Exceptions;
using Microsoft.Extensions.Logging;

namespace Platform.BackgroundJobs.App.Client;

public sealed class JobsClient(ILogger<JobsClient> logger)
{
    private readonly ConcurrentDictionary<Guid, JobOfJobs> _jobs = new();

    public Task<JobOfJobs> CreateAsync(RequestOfCreate request, CancellationToken cancellationToken)
    {
        var job = new JobOfJobs
        {
            Id = Guid.NewGuid(),
            Type = request.Type,
            CreatedBy = request.CreatedBy,
            Status = JobStatusOfJobs.Pending,
            FragmentsProcessed = request.FragmentsProcessed
        };
        _jobs[job.Id] = job;
        logger.LogInformation("Job {JobId} ({JobType}) created by {CreatedBy}", job.Id, job.Type, job.CreatedBy);
        return Task.FromResult(job);
    }

    public Task<JobOfJobs> GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return _jobs.TryGetValue(id, out var job)
            ? Task.FromResult(job)
            : throw new NotFoundException($"Job {id} not found.");
    }
}
