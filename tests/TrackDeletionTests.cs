/*
 * Tests the track deletion endpoints end to end. Each test saves tracks with TrackSeed.Save and
 * adds receipt requests to the receipt requests client. It marks receipts as locked by adding them
 * to the DocumentLocker set, then posts to an endpoint. It checks the response, the soft-deleted
 * rows and the recalculation queue. The App fixture is shared by every test in the class, so
 * locks, requests and queue entries carry over between tests. Fresh Guids in every test keep their
 * filters by id apart.
 */
using System.Net;
using Campaign.Storage;
using Platform.BackgroundJobs.App.Client;
using Platform.ReceiptPipeline.Locking;
using Platform.ReceiptRequestRecalculator;
using Platform.ReceiptRequests.App.Client;
using Xunit;
using static Campaign.Management.Tests.TrackSeed;
using ByReceipt = Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsId.Response;

namespace Campaign.Management.Tests;

/// <summary>
/// xUnit builds one App for the class and passes it to the primary constructor, so every test here
/// sees the same services and database.
/// </summary>
public class TrackDeletionTests(TrackDeletionTests.App app) : IClassFixture<TrackDeletionTests.App>
{
    /// <summary>
    /// The program with the Google Cloud Storage folder stand-in on a temp folder.
    /// </summary>
    public class App : CampaignApp
    {
        /// <summary>
        /// Each fixture gets its own temp folder, so files written by one test run do not collide
        /// with another.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("gcs").FullName;
        /// <summary>
        /// The setting points the storage configuration at the temp folder, so a URL such as
        /// storage.googleapis.com/bkt/x.csv is read from Folder/bkt/x.csv, as the gcs-file test
        /// lays its files out.
        /// </summary>
        protected override Dictionary<string, string?> Settings => new() { ["GoogleStorage:Folder"] = Folder };

        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            // The folder is removed only after the base disposal has stopped the program, so no
            // running job still reads from it.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Adds two requests of one requester and one of another; returns the last ones (the newer, the other).
    /// </summary>
    private Guid[] Requests(Guid receipt)
    {
        // Requests p and newer share publisher p, and other has its own publisher. The two
        // returned ids are what a re-enqueue of the receipt is expected to send.
        Guid p = Guid.NewGuid(), newer = Guid.NewGuid(), other = Guid.NewGuid();
        // For receipt X this adds one request of p at T0 and one at T0+1h, plus one request of
        // another publisher at T0. Only the T0+1h request and the other publisher's request are
        // returned.
        foreach (var (id, publisher, hour) in new[] { (Guid.NewGuid(), p, 0), (newer, p, 1), (other, Guid.NewGuid(), 0) })
            app.Get<ReceiptRequestsClient>().Requests.Add(new ReceiptRequestDto
                { Id = id, ReceiptId = receipt, PublisherId = publisher, PublisherCustomerId = "c1", CreatedAt = T0.AddHours(hour) });
        return [newer, other];
    }

    /// <summary>
    /// Filters the queue's whole history down to the given requests, because the shared fixture
    /// keeps entries from earlier tests.
    /// </summary>
    private EnqueuedRecalculation[] Enqueued(IEnumerable<Guid> requests) =>
        app.Get<RecalculationQueue>().Enqueued.Where(e => requests.Contains(e.RequestId)).ToArray();

    private Task<T> Post<T>(string path, object body) => app.Call<T>(HttpMethod.Post, path, body);

    /// <summary>
    /// The track is linked to the receipt through a receipt link and, when itemReceipt is given, to
    /// that second receipt through an item link at position 1.
    /// </summary>
    private static Track Linked(Guid receipt, Guid? itemReceipt = null) =>
        Track(Guid.NewGuid(), "c1", 1, 1, receipts: [Receipt(receipt)], items: itemReceipt is { } i ? [Item(i, 1)] : null);

    /// <summary>
    /// Adding an id here makes the app treat that receipt as locked until the id is removed.
    /// </summary>
    private HashSet<Guid> Locks => app.Get<DocumentLocker>().LockedDocumentIds;

    [Fact]
    public async Task DeleteByReceiptsId_deletes_every_track_of_the_receipt_unless_one_of_their_receipts_is_locked()
    {
        Guid ra = Guid.NewGuid(), rb = Guid.NewGuid();
        // t[0] has a receipt link to ra and an item link to rb, and t[1] belongs to customer c2
        // and has only an item link to ra. Both tracks are therefore found through ra.
        Track[] t = [Linked(ra, rb), Track(Guid.NewGuid(), "c2", 1, 1, items: [Item(ra, 2)])];
        await Save(app, t);
        foreach (var locked in new[] { ra, rb }) // the receipt itself, or another receipt of its tracks
        {
            Locks.Add(locked);
            var refused = await Post<Tracks.DeleteByReceiptsId.Response>("/tracks/delete-by-receipt", new { ReceiptId = ra });
            Locks.Remove(locked);
            // A lock on either ra or rb refuses the whole deletion: IsLocked is true, no ids are
            // reported, and neither track is soft-deleted.
            Assert.Equal((true, 0, 0), (refused.IsLocked, refused.DeletedTracksIds.Count, Deleted(app, t).Length));
        }

        var response = await Post<Tracks.DeleteByReceiptsId.Response>("/tracks/delete-by-receipt", new { ReceiptId = ra });
        Assert.False(response.IsLocked);
        Same(t.Select(x => x.Id), response.DeletedTracksIds);
        // rb is reported too, because it is linked to a deleted track even though the request
        // named only ra.
        Same([ra, rb], response.ReceiptsIdsToReenqueue);
        Same(t.Select(x => x.Id), Deleted(app, t));
        Same(t.Select(x => x.Id), Sent(app, t).Where(e => e.DeletedAt != null).Select(e => e.TrackId));
    }

    [Fact]
    public async Task DeleteAndReenqueueByReceiptsId_reenqueues_the_last_requests_of_every_receipt_of_the_deleted_tracks()
    {
        Guid ra = Guid.NewGuid(), rb = Guid.NewGuid(), locked = Guid.NewGuid(), untracked = Guid.NewGuid();
        Track track = Linked(ra, rb), lockedTrack = Linked(locked);
        await Save(app, track, lockedTrack);
        // Four requests are expected: the latest request of p and the other publisher's request,
        // for each of ra and rb.
        var expected = Requests(ra).Concat(Requests(rb)).ToArray();
        var notSent = Requests(locked).Concat(Requests(untracked)).ToArray();
        Locks.Add(locked);

        var response = await Post<ByReceipt>("/tracks/delete-and-reenqueue-by-receipt", new { ReceiptId = ra });
        Assert.Equal([track.Id], response.DeletedTracksIds);
        Same(expected, response.Results.Where(r => r.IsAccepted).Select(r => r.RequestId));
        // The re-enqueued requests must carry IsRealTime false.
        Same(expected, Enqueued(expected).Where(e => !e.IsRealTime).Select(e => e.RequestId));

        foreach (var receipt in new[] { locked, untracked }) // neither deletes nor re-enqueues
        {
            var skipped = await Post<ByReceipt>("/tracks/delete-and-reenqueue-by-receipt", new { ReceiptId = receipt });
            // A locked receipt and a receipt with no tracks both return empty lists.
            Assert.Equal((0, 0), (skipped.DeletedTracksIds.Count, skipped.Results.Count));
        }
        Assert.Empty(Enqueued(notSent));
        Assert.Empty(Deleted(app, lockedTrack));
    }

    [Fact]
    public async Task DeleteAndReenqueueByReceiptsIds_reenqueues_unlocked_receipts_and_reports_locked_ones()
    {
        Guid tracked = Guid.NewGuid(), locked = Guid.NewGuid(), untracked = Guid.NewGuid();
        Track track = Linked(tracked), lockedTrack = Linked(locked);
        await Save(app, track, lockedTrack);
        var expected = Requests(tracked).Concat(Requests(untracked)).ToArray(); // a receipt without tracks is re-enqueued too
        var notSent = Requests(locked);
        Locks.Add(locked);

        var response = await Post<Tracks.DeleteAndReenqueueByReceiptsIds.Response>("/tracks/delete-and-reenqueue-by-receipts", new { ReceiptsIds = new[] { tracked, locked, untracked } });
        // TotalCount counts all three receipts. AffectedCount counts tracked and untracked, and
        // only the locked one is reported.
        Assert.Equal((3, 2, locked), (response.TotalCount, response.AffectedCount, response.LockedReceiptsIds.Single()));
        Assert.Equal([track.Id], Deleted(app, track, lockedTrack));
        Same(expected, Enqueued(expected).Where(e => e.ApplicationName == "Tracks.DeleteAndReenqueueByReceiptsIds").Select(e => e.RequestId));
        Assert.Empty(Enqueued(notSent));
    }

    [Fact]
    public async Task DeleteAndReenquequeByCampaignsIds_deletes_the_customers_tracks_by_their_receipts()
    {
        Guid p = Guid.NewGuid(), rx = Guid.NewGuid(), ry = Guid.NewGuid();
        // t[0] reaches rx through a receipt link and t[1] reaches ry through an item link, both
        // for customer c1. t[2] belongs to c2 and must survive.
        Track[] t = [Track(p, "c1", 1, 1, receipts: [Receipt(rx)]), Track(p, "c1", 1, 1, items: [Item(ry, 1)]), Track(p, "c2", 1, 1, receipts: [Receipt(Guid.NewGuid())])];
        var (c, _) = await Save(app, t);
        var expected = Requests(rx).Concat(Requests(ry)).ToArray();

        var data = new[] { new { CampaignId = c, PublisherId = p, CustomerId = "c1" }, new { CampaignId = c, PublisherId = p, CustomerId = "nobody" } };
        var response = await Post<Tracks.DeleteAndReenquequeByCampaignsIds.Response>("/tracks/delete-and-reenqueue-by-campaigns", new { DeletingData = data });
        // The "nobody" entry still counts as a received campaign, but it finds no receipts, so
        // only rx and ry are found and affected.
        Assert.Equal((2, 2, 2, 0), (response.CampaignsReceivedCount, response.TotalReceiptsFound, response.AffectedReceiptsCount, response.LockedReceiptsIds.Count));
        Same([t[0].Id, t[1].Id], Deleted(app, t));
        Same(expected, Enqueued(expected).Select(e => e.RequestId));
    }

    [Fact]
    public async Task DeleteAndReenqueueByGcsFile_runs_a_background_job_over_the_stored_file()
    {
        Guid tracked = Guid.NewGuid(), locked = Guid.NewGuid();
        Track track = Linked(tracked), lockedTrack = Linked(locked);
        await Save(app, track, lockedTrack);
        var expected = Requests(tracked);
        Locks.Add(locked);
        const string name = "выгрузки/чеки на удаление.csv"; // spaces and Cyrillic letters
        Directory.CreateDirectory(Path.Combine(app.Folder, "bkt", "выгрузки"));
        // Semicolon-separated CSV with a header row. Its two data rows are one receipt that can be
        // processed and one that is locked.
        await File.WriteAllTextAsync(Path.Combine(app.Folder, "bkt", name), $"ReceiptId;Comment\n{tracked};a\n{locked};b\n");
        await File.WriteAllTextAsync(Path.Combine(app.Folder, "bkt", "header-only.csv"), "ReceiptId;Comment\n");

        var job = await RunJob("https://storage.googleapis.com/bkt/" + name, JobStatusOfJobs.Done);
        // The expected creator comes from the fixture's caller identity. The whole file is
        // expected to be processed as one fragment.
        Assert.Equal(("tester", 1UL), (job.CreatedBy, job.FragmentsProcessed));
        // The locked receipt is reported as a JSON array of ids in the job's FailedIds item, while
        // the job still ends Done.
        Assert.Equal($"[\"{locked}\"]", job.Items.Single(i => i.Type == "FailedIds").Value);
        Assert.Equal([track.Id], Deleted(app, track, lockedTrack));
        Same(expected, Enqueued(expected).Where(e => e.JobId == job.Id).Select(e => e.RequestId));

        // A file with only a header yields no requests, and the job then fails with this error.
        Assert.Equal("All requests failed", (await RunJob("https://storage.googleapis.com/bkt/header-only.csv", JobStatusOfJobs.Failed)).Error);
        var missing = await app.Send(HttpMethod.Post, "/tracks/delete-and-reenqueue-by-gcs-file", new { FileUrl = "https://storage.googleapis.com/bkt/none.csv" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // The URL must be the whole field: text before the link makes the request a 400, not a
        // lookup.
        var around = await app.Send(HttpMethod.Post, "/tracks/delete-and-reenqueue-by-gcs-file", new { FileUrl = "see https://storage.googleapis.com/bkt/" + name });
        Assert.Equal(HttpStatusCode.BadRequest, around.StatusCode);
    }

    private async Task<JobOfJobs> RunJob(string url, JobStatusOfJobs status)
    {
        // The endpoint only starts the job and returns its id. The job itself is read back from
        // the jobs client.
        var id = (await Post<Tracks.DeleteAndReenqueueByGcsFile.Response>("/tracks/delete-and-reenqueue-by-gcs-file", new { FileUrl = url })).BackgroundJobId;
        var job = await app.Get<JobsClient>().GetByIdAsync(id, default);
        // Waits at most 100 rounds of 100 ms, about ten seconds, while the status reads Pending or
        // InProgress.
        for (var i = 0; i < 100 && job.Status is JobStatusOfJobs.Pending or JobStatusOfJobs.InProgress; i++)
            await Task.Delay(100);
        Assert.Equal(status, job.Status);
        return job;
    }
}
