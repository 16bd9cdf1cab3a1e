/*
 * Checks that a request's file URL points at an existing Google Cloud Storage object, then creates
 * a background job record and hands a job command carrying the job id and URL to ICallAsync. If
 * that handoff throws, a failure event is published for the job and the exception is rethrown.
 * Otherwise the caller gets the new job id.
 */
using FluentValidation;
using MediatR;
using System.Threading;
using Platform.BackgroundJobs.Contracts;
using System.Text.RegularExpressions;
using System;
using System.Linq;
using System.Net;
using Core.Exceptions;
using System.Threading.Tasks;
using Campaign.Management.GoogleCloudStorage;
using Platform.BackgroundJobs.App.Client;
using Core.CallAsync;
using Campaign.Management.Tracks.DeleteAndReenqueueByGcsFile.Job;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByGcsFile;

public record Command(string FileUrl, string UserName) : IRequest<Response>;

public sealed class CommandValidator : AbstractValidator<Command>
{
    private static readonly Regex FileUrlRegex = new Regex(@"^https:\/\/storage\.googleapis\.com\/[^\/]+\/.+$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public CommandValidator()
    {
        RuleFor(x => x.FileUrl).NotNull().NotEmpty().WithMessage("missing")
            .Matches(FileUrlRegex).WithMessage("invalid");
    }
}

public sealed class CommandHandler : IRequestHandler<Command, Response>
{
    private readonly IMediator _mediator;
    private readonly IGoogleStorage _storage;
    private readonly JobsClient _jobsClient;
    private readonly ICallAsync _callAsync;

    public CommandHandler(
        IMediator mediator,
        IGoogleStorage storage,
        JobsClient jobsClient,
        ICallAsync callAsync)
    {
        _mediator = mediator;
        _storage = storage;
        _jobsClient = jobsClient;
        _callAsync = callAsync;
    }

    public async Task<Response> Handle(Command request, CancellationToken cancellationToken)
    {
        // Runs before any storage or job call, so an invalid URL throws a ValidationException and
        // creates nothing.
        await new CommandValidator().ValidateAndThrowAsync(request, cancellationToken);
        
        // The existence check comes before job creation, so a missing file raises
        // NotFoundException and leaves no job record behind.
        await ValidateFileExist(request.FileUrl, cancellationToken);

        var createJobRequest = new RequestOfCreate
        {
            Name = "Пересчёт чеков с удалением треков",
            Type = "TracksDeleteAndReenqueue",
            CreatedBy = request.UserName,
            FragmentsProcessed = 0
        };

        var createdJob = await _jobsClient.CreateAsync(createJobRequest, cancellationToken);

        try
        {
            // Passes CancellationToken.None, so cancelling the request does not cancel the handoff
            // once the job record exists.
            await _callAsync.RunAsync(new Job.Command(createdJob.Id, request.FileUrl), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Marks the already-created job as failed with the exception message; the rethrow
            // still surfaces the error to the caller.
            await _mediator.Publish(JobUpdatedEvent.Failed(createdJob.Id, ex.Message));

            throw;
        }

        return new Response(createdJob.Id);
    }
    
    private async Task ValidateFileExist(string fileUrl, CancellationToken cancellationToken)
    {
        try
        {
            var parserResult = new GcsFileUrlParser(fileUrl).GetParserResult();

            await _storage.GetObjectAsync(parserResult.BucketName, parserResult.FileName, cancellationToken);
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            throw new NotFoundException("File by url not found.");
        }
    }
}

public class GcsFileUrlParser
{
    private readonly string _fileUrl;

    public GcsFileUrlParser(string fileUrl)
    {
        _fileUrl = fileUrl;
    }

    public FileUrlParserResult GetParserResult()
    {
        var uri = new Uri(_fileUrl);
        // Empty segments are dropped, so repeated slashes collapse; "/b/dir/a%20b.csv" becomes [b,
        // dir, a b.csv], giving bucket "b" and file "dir/a b.csv".
        var subs = Uri.UnescapeDataString(uri.AbsolutePath)
            .Split('/')
            .Where(x => !string.IsNullOrEmpty(x))
            .ToArray();
        var bucketName = subs[0];
        var fileName = string.Join('/', subs.Skip(1));

        return new FileUrlParserResult(bucketName, fileName);
    }
}

public class FileUrlParserResult
{
    public FileUrlParserResult(string bucketName, string fileName)
    {
        BucketName = bucketName;
        FileName = fileName;
    }

    public string BucketName { get; }
    public string FileName { get; }
}

public record Response(Guid BackgroundJobId);
