// Stands in for the Background Jobs service receiving JobUpdatedEvent and JobItemCreateEvent: the job in JobsClient is
// changed and the change logged.
using MediatR;
using Microsoft.Extensions.Logging;
using Platform.BackgroundJobs.App.Client;
using Platform.BackgroundJobs.Contracts;

namespace Platform.BackgroundJobs;

public sealed class JobUpdatedEventHandler(JobsClient jobsClient, ILogger<JobUpdatedEventHandler> logger)
    : INotificationHandler<JobUpdatedEvent>
{
    public async Task Handle(JobUpdatedEvent notification, CancellationToken cancellationToken)
    {
        var job = await jobsClient.GetByIdAsync(notification.JobId, cancellationToken);
        lock (job)
        {
            job.Status = notification.Status ?? job.Status;
            job.FragmentsProcessed = notification.FragmentsProcessed ?? job.FragmentsProcessed;
            job.Error = notification.Error ?? job.Error;
        }

        logger.LogInformation("Job {JobId}: status {Status}, fragments processed {FragmentsProcessed}, error {Error}",
            job.Id, job.Status, job.FragmentsProcessed, job.Error);
    }
}

public sealed class JobItemCreateEventHandler(JobsClient jobsClient, ILogger<JobItemCreateEventHandler> logger)
    : INotificationHandler<JobItemCreateEvent>
{
    public async Task Handle(JobItemCreateEvent notification, CancellationToken cancellationToken)
    {
        var job = await jobsClient.GetByIdAsync(notification.JobId, cancellationToken);
        lock (job)
            job.Items.Add(new JobItemOfJobs(notification.ItemType, notification.Value));

        logger.LogInformation("Job {JobId}: item {ItemType} added: {Value}", job.Id, notification.ItemType, notification.Value);
    }
}
