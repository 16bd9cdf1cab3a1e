/*
 * Tests the track queries, the customer track endpoints and their soft deletion. TrackSeed writes
 * a campaign with one mechanics and the given tracks and links straight into the database. It also
 * reads results back from the database and the in-memory bus, and its static helpers are used by
 * the deletion tests too. All times are hours or minutes after T0, so each expected order and each
 * date bound below follows from those offsets. Every Save creates a new campaign, so tests that
 * share a fixture stay apart by filtering on the campaign id.
 */
using Campaign.Management.Campaigns.CustomerTracks.Retrieval;
using Campaign.Management.Tracks.Models;
using Campaign.Management.Tracks.SendTrackUpdated;
using Campaign.Storage;
using Core.RabbitMqTransport;
using Core.Contracts.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Platform.Receipts;
using Platform.Receipts.Primitives.Documents;
using Xunit;
using static Campaign.Management.Tests.TrackSeed;
using Names = Platform.Receipts.Primitives.Documents.PropertyNames.RussianFns;

namespace Campaign.Management.Tests;

/// <summary>
/// A campaign with mechanics, tracks and their receipt links, as the platform's calculation writes them.
/// </summary>
internal static class TrackSeed
{
    /// <summary>
    /// Every seeded time is an offset from this UTC instant, so query strings built from it carry
    /// no offset.
    /// </summary>
    public static readonly DateTime T0 = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    public static async Task<(Guid Campaign, Guid Mechanics)> Save(CampaignApp app, params Track[] tracks)
    {
        // Code is a new Guid in "N" format, so repeated saves on a shared database do not clash on
        // it.
        var campaign = new Storage.Campaign { Id = Guid.NewGuid(), Code = Guid.NewGuid().ToString("N"), Name = "n", CreatedAt = T0, UpdatedAt = T0, LastModified = T0 };
        var mechanics = new CampaignMechanics { Id = Guid.NewGuid(), Code = "m-main", Class = "Instant", CreatedAt = T0, UpdatedAt = T0 };
        campaign.CampaignMechanics.Add(mechanics);
        foreach (var track in tracks)
            (track.CampaignId, track.CampaignMechanicsId) = (campaign.Id, track.CampaignMechanicsId is null ? mechanics.Id : null);
        // The DbContext is scoped, so a new scope is made for each save and disposed with it.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CampaignDbContext>();
        db.Campaigns.Add(campaign);
        db.Tracks.AddRange(tracks);
        await db.SaveChangesAsync();
        return (campaign.Id, mechanics.Id);
    }

    /// <summary>
    /// A track created and updated at T0 + the hours given; noMechanics leaves its mechanics out.
    /// </summary>
    public static Track Track(Guid publisher, string customer, int created, int updated, bool active = true, bool deleted = false,
        bool noMechanics = false, TrackReceipt[]? receipts = null, TrackReceiptItem[]? items = null) => new()
    {
        Id = Guid.NewGuid(), PublisherId = publisher, PublisherCustomerId = customer, IsActive = active, TotalCashback = 700,
        CreatedAt = T0.AddHours(created), UpdatedAt = T0.AddHours(updated), DeletedAt = deleted ? T0 : null,
        CampaignMechanicsId = noMechanics ? Guid.Empty : null, TrackReceipts = receipts ?? [], TrackReceiptItems = items ?? []
    };

    public static TrackReceipt Receipt(Guid receipt, Guid? request = null) =>
        new() { ReceiptId = receipt, CreatedByRequestId = request, Currency = "RUB", Cashback = 500, CreatedAt = T0, UpdatedAt = T0 };

    public static TrackReceiptItem Item(Guid receipt, int position, int minute = 0) =>
        new() { ReceiptId = receipt, Position = position, Currency = "RUB", Cashback = 200, CreatedAt = T0.AddMinutes(minute), UpdatedAt = T0 };

    public static async Task<T> Call<T>(this CampaignApp app, HttpMethod method, string url, object? body = null)
    {
        var response = await app.Send(method, url, body);
        // The response body is the assertion message, so a failing status shows the server's error
        // text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await CampaignApp.Read<T>(response);
    }

    /// <summary>
    /// The cast throws unless the publisher registered in the app is the in-memory one. Published
    /// keeps every event of the fixture, so it is narrowed to the given tracks.
    /// </summary>
    public static TrackUpdatedEvent[] Sent(CampaignApp app, Track[] tracks) =>
        ((InMemoryBusPublisher<TrackUpdatedEvent>)app.Get<IBusPublisher<TrackUpdatedEvent>>()).Published
        .Where(e => tracks.Any(t => t.Id == e.TrackId)).ToArray();

    /// <summary>
    /// The tracks deleted together with all their receipt links.
    /// </summary>
    public static Guid[] Deleted(CampaignApp app, params Track[] tracks)
    {
        using var scope = app.Services.CreateScope();
        var ids = tracks.Select(t => t.Id).ToArray();
        // A track counts as deleted only if it and all its receipt and item links have DeletedAt
        // set. A track without links needs only its own DeletedAt, since All is true on an empty
        // set.
        return scope.ServiceProvider.GetRequiredService<CampaignDbContext>().Tracks
            .Where(t => ids.Contains(t.Id) && t.DeletedAt != null && t.TrackReceipts.All(r => r.DeletedAt != null) && t.TrackReceiptItems.All(r => r.DeletedAt != null)).Select(t => t.Id).ToArray();
    }

    /// <summary>
    /// Both sides are sorted before comparing, so order is ignored but duplicates still count.
    /// </summary>
    public static void Same(IEnumerable<Guid> expected, IEnumerable<Guid> actual) => Assert.Equal(expected.Order(), actual.Order());
}

public class TrackQueriesTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    /// <summary>
    /// Static, so these ids are the same for every test in the class. Each Seed uses a new
    /// campaign, which keeps results apart.
    /// </summary>
    private static readonly Guid P1 = Guid.NewGuid(), R1 = Guid.NewGuid(), R2 = Guid.NewGuid();

    private async Task<(Guid, Guid, Track[])> Seed()
    {
        // CreatedAt hours are 1, 2, 3, 4 and UpdatedAt hours are 5, 3, 1, 4. t[1] is inactive
        // without mechanics and reaches R1 only through an item link. t[3] is soft-deleted.
        Track[] t =
        [
            Track(P1, "c1", 1, 5, receipts: [Receipt(R1)], items: [Item(R2, 3)]),
            Track(P1, "c1", 2, 3, active: false, noMechanics: true, items: [Item(R1, 1)]),
            Track(Guid.NewGuid(), "c2", 3, 1),
            Track(P1, "c1", 4, 4, deleted: true, receipts: [Receipt(R1)])
        ];
        var (c, m) = await Save(app, t);
        return (c, m, t);
    }

    private Task<PageableReadOnlyCollection<TrackDto>> Page(object request) => app.Call<PageableReadOnlyCollection<TrackDto>>(HttpMethod.Post, "/tracks/page", request);

    [Fact]
    public async Task Page_filters_by_each_field_and_leaves_out_deleted_tracks()
    {
        var (c, _, t) = await Seed();
        async Task Expect(object request, params Track[] tracks) => Assert.Equal(tracks.Select(x => x.Id), (await Page(request)).Items.Select(x => x.Id));
        // t[3] is deleted, so three of the four tracks are counted.
        Assert.Equal(3u, (await Page(new { CampaignId = c })).TotalCount);
        await Expect(new { CampaignId = c }, t[2], t[1], t[0]); // newest first
        await Expect(new { CampaignId = c, PublisherId = P1 }, t[1], t[0]);
        await Expect(new { CampaignId = c, PublisherCustomerId = "c2" }, t[2]);
        await Expect(new { CampaignId = c, ReceiptId = R1 }, t[1], t[0]); // by an item link or a receipt link
        await Expect(new { CampaignId = c, ReceiptId = R2 }, t[0]);
        await Expect(new { CampaignId = c, IsActive = false }, t[1]);
        // The bounds are T0+1h and T0+2h. t[0], created at T0+1h, is left out, and t[1], created
        // at T0+2h, is kept.
        await Expect(new { CampaignId = c, CreatedAtFrom = "2024-05-01T11:00:00", CreatedAtTo = "2024-05-01T12:00:00" }, t[1]); // (from, to], no offset
    }

    [Fact]
    public async Task Page_sorts_and_pages_and_GetById_maps_the_track()
    {
        var (c, m, t) = await Seed();
        // Ascending by UpdatedAt gives t[2] (1h), t[1] (3h) and t[0] (5h).
        Assert.Equal([t[2].Id, t[1].Id, t[0].Id], (await Page(new { CampaignId = c, SortBy = "UpdatedAt", SortDirection = "Asc" })).Items.Select(x => x.Id));
        // Ascending by the default CreatedAt field gives t[0], t[1], t[2]. With two per page, page
        // 1 holds only t[2], so pages count from zero.
        var second = await Page(new { CampaignId = c, SortDirection = "Asc", Page = 1, PageCount = 2 });
        Assert.Equal((3u, t[2].Id), (second.TotalCount, second.Items.Single().Id));

        var track = await app.Call<TrackDto>(HttpMethod.Get, $"/tracks/{t[0].Id}");
        Assert.Equal((c, m, "m-main", P1, 700L), (track.Campaign.Id, track.Campaign.Mechanics!.Id, track.Campaign.Mechanics.Code, track.Publisher.Id, track.TotalCashback));
        Assert.Null((await app.Call<TrackDto>(HttpMethod.Get, $"/tracks/{t[1].Id}")).Campaign.Mechanics);
        // A deleted track reads as a successful null response, not as an error status.
        Assert.Null(await app.Call<TrackDto?>(HttpMethod.Get, $"/tracks/{t[3].Id}")); // deleted
    }

    [Fact]
    public async Task Receipts_of_a_track_come_newest_first_with_details_from_the_receipts_service()
    {
        Guid ra = Guid.NewGuid(), rb = Guid.NewGuid();
        // ra has a receipt link at T0 and an item link at T0+10 min. rb has only an item link at
        // T0+5 min.
        var track = Track(P1, "c1", 1, 1, receipts: [Receipt(ra)], items: [Item(rb, 2, 5), Item(ra, 1, 10)]);
        await Save(app, track);
        foreach (var id in new[] { ra, rb })
            app.Get<ReceiptsStore>().Receipts[id] = new Receipt { Id = id, Total = 12345, Properties = new Dictionary<string, object?>
                { [Names.FiscalDocumentNumber] = 42L, [Names.FiscalDriveNumber] = "99990789", [Names.FiscalSign] = 3000L, [Names.OperationType] = 1 } };
        Task<PageableReadOnlyCollection<TrackReceiptDto>?> Receipts(object request) =>
            app.Call<PageableReadOnlyCollection<TrackReceiptDto>?>(HttpMethod.Post, "/tracks/receipts", request);

        var page = (await Receipts(new { TrackId = track.Id }))!;
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([ra, rb], page.Items.Select(x => x.Receipt.Id)); // ra's latest link (+10 min) is the newest
        var (receipt, first) = (page.Items[0].Receipt, page.Items[0]);
        Assert.Equal((42L, "99990789", 3000L, 1, 12345L), (receipt.FiscalDocumentNumber, receipt.FiscalDriveNumber, receipt.FiscalSign, receipt.OperationType, receipt.TotalSum));
        Assert.Equal((T0, 1), (first.TrackReceipt.CreatedAt, first.TrackReceiptItems.Single().Position));
        Assert.Null(page.Items[1].TrackReceipt.CreatedAt); // rb has only an item link

        // With one item per page, page 1 is the second receipt, rb.
        Assert.Equal(rb, (await Receipts(new { TrackId = track.Id, Page = 1, PageCount = 1 }))!.Items.Single().Receipt.Id);
        var past = (await Receipts(new { TrackId = track.Id, Page = 5 }))!;
        // A page past the end still reports the full TotalCount, with no items.
        Assert.Equal((2u, 0), (past.TotalCount, past.Items.Count));
        // An unknown track gives a null collection, not an empty page.
        Assert.Null(await Receipts(new { TrackId = Guid.NewGuid() }));
    }
}

public class CustomerTracksTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    private static string Url(Guid campaign, Guid publisher, string query = "") => $"/campaigns/{campaign}/publishers/{publisher}/customers/c1/tracks{query}";

    /// <summary>
    /// The format drops the Kind, so the server reads the bound as a time without an offset.
    /// </summary>
    private static string At(int hour) => T0.AddHours(hour).ToString("yyyy-MM-ddTHH:mm:ss"); // no UTC offset

    /// <summary>
    /// From T0+2h to T0+3h: this matches t[1] and t[2] by UpdatedAt.
    /// </summary>
    private static readonly string Bounds = $"updatedAtFrom={At(2)}&updatedAtTo={At(3)}";

    [Fact]
    public async Task Enumerate_and_Count_take_deleted_flag_date_bounds_and_paging()
    {
        Guid p = Guid.NewGuid(), ra = Guid.NewGuid(), rb = Guid.NewGuid(), request = Guid.NewGuid();
        Track[] t =
        [
            Track(p, "c1", 1, 1, receipts: [Receipt(ra, request)], items: [Item(rb, 4)]),
            Track(p, "c1", 2, 2), Track(p, "c1", 3, 3), Track(p, "c1", 4, 4, deleted: true), Track(p, "c2", 1, 1)
        ];
        var (c, _) = await Save(app, t);
        Task<T> Get<T>(string query = "") => app.Call<T>(HttpMethod.Get, Url(c, p, query));

        var all = await Get<CustomerTrack[]>();
        Same([t[0].Id, t[1].Id, t[2].Id], all.Select(x => x.Id));
        var receipts = all.Single(x => x.Id == t[0].Id).Receipts;
        var whole = receipts.Single(r => r.Id == ra);
        // A receipt link yields one request and a receipt-level reward of 500, with no position
        // rewards.
        Assert.Equal((request, 500L, null), (whole.Requests.Single().Id, whole.Rewards.Receipt.Cashback, whole.Rewards.Positions));
        var byItem = receipts.Single(r => r.Id == rb);
        // An item link yields a position reward at its position, with no receipt reward and no
        // requests.
        Assert.Equal((4, null, 0), (byItem.Rewards.Positions.Single().Index, byItem.Rewards.Receipt, byItem.Requests.Length));

        Assert.Equal(t[3].Id, (await Get<CustomerTrack[]>("?isDeleted=true")).Single().Id);
        Same([t[1].Id, t[2].Id], (await Get<CustomerTrack[]>("?" + Bounds)).Select(x => x.Id)); // inclusive
        // Three undeleted tracks with two per page leave one on page 1.
        Assert.Single(await Get<CustomerTrack[]>("?page=1&pageCount=2"));
        // Three undeleted tracks, one deleted track, and two inside Bounds.
        Assert.Equal((3u, 1u, 2u), (await Get<uint>("/count"), await Get<uint>("/count?isDeleted=true"), await Get<uint>("/count?" + Bounds)));
    }

    [Fact]
    public async Task TryDeleteAll_soft_deletes_tracks_with_their_links_and_sends_each_update()
    {
        var p = Guid.NewGuid();
        Track[] t = [Track(p, "c1", 1, 1, receipts: [Receipt(Guid.NewGuid())], items: [Item(Guid.NewGuid(), 1)]),
            Track(p, "c1", 2, 2), Track(p, "c1", 4, 4)];
        var (c, m) = await Save(app, t);

        // With updatedAtTo at T0+3h, t[0] (1h) and t[1] (2h) are deleted and t[2] (4h) is kept.
        var result = await app.Call<TotalAndAffectedCountDto>(HttpMethod.Delete, Url(c, p, $"?updatedAtTo={At(3)}"));
        Assert.Equal((2u, 2u), (result.TotalCount, result.AffectedCount));
        Same([t[0].Id, t[1].Id], Deleted(app, t));
        var sent = Sent(app, t);
        Same([t[0].Id, t[1].Id], sent.Select(e => e.TrackId));
        Assert.All(sent, e => Assert.True(e.DeletedAt != null && e.CampaignMechanicsId == m && e.CampaignCode != null));
        // t[0] has one receipt link and one item link to different receipts, so its event lists
        // two receipt ids.
        Assert.Equal(2, sent.Single(e => e.TrackId == t[0].Id).ReceiptsIds.Count);
        // A second delete without bounds finds only t[2].
        Assert.Equal(1u, (await app.Call<TotalAndAffectedCountDto>(HttpMethod.Delete, Url(c, p))).TotalCount); // the one left
    }

    [Fact]
    public async Task TryDeleteAll_keeps_a_track_whose_update_could_not_be_sent()
    {
        var p = Guid.NewGuid();
        Track[] t = [Track(p, "c1", 1, 1, receipts: [Receipt(Guid.NewGuid())]), Track(p, "c1", 2, 2)];
        // Replaces the first eight hex digits with zeros and keeps the rest random.
        t[0].Id = Guid.Parse("00000000" + Guid.NewGuid().ToString()[8..]); // loaded, and failing, first
        var (c, _) = await Save(app, t);
        // The derived host swaps in a publisher that throws for t[0] only. The result is then read
        // through app's database, as Deleted does.
        using var failing = app.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<IBusPublisher<TrackUpdatedEvent>>(new FailingFor(t[0].Id))));

        var result = await CampaignApp.Read<TotalAndAffectedCountDto>(await failing.CreateClient().DeleteAsync(Url(c, p)));
        // Both tracks are found, but t[0]'s publish throws, so only t[1] counts as affected and is
        // soft-deleted.
        Assert.Equal((2u, 1u), (result.TotalCount, result.AffectedCount));
        Same([t[1].Id], Deleted(app, t));
    }

    private sealed class FailingFor(Guid trackId) : IBusPublisher<TrackUpdatedEvent>
    {
        /// <summary>
        /// Throws synchronously for the chosen track and completes at once for every other one.
        /// </summary>
        public Task Publish(TrackUpdatedEvent message) =>
            message.TrackId == trackId ? throw new InvalidOperationException("bus down") : Task.CompletedTask;
    }
}
