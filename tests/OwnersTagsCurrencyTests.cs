/*
 * Tests the owner, tag-suggestion and currency routes against the CampaignApp fixture. Campaigns
 * and tags are written straight into the database through Seed, built by NewCampaign with a random
 * code and an optional owner, currency or deleted mark. The routes are then called through
 * app.Send. Pageable answers are read as PageableReadOnlyCollection through Page, which always
 * POSTs its body. The checks cover name trimming, case handling, counts that skip soft-deleted
 * campaigns, and paging.
 */
using System.Net;
using Campaign.Management.Owners;
using Campaign.Storage;
using Core.Contracts.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Owner = Campaign.Management.Owners.CampaignOwner;

namespace Campaign.Management.Tests;

public class OwnersTagsCurrencyTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    /// <summary>
    /// Writes through its own scope and saves at once, so the rows are visible to the next HTTP
    /// request.
    /// </summary>
    private async Task Seed(Action<CampaignDbContext> add)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CampaignDbContext>();
        add(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// A GUID without dashes as the code keeps campaigns unique across tests. Setting deleted only
    /// stamps DeletedAt, so the row stays in the table.
    /// </summary>
    private static Storage.Campaign NewCampaign(Guid? ownerId = null, string? currency = null, bool deleted = false) => new()
    {
        Id = Guid.NewGuid(), Code = Guid.NewGuid().ToString("N"), Name = "c", OwnerId = ownerId, Currency = currency,
        CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, DeletedAt = deleted ? DateTime.UtcNow : null
    };

    private async Task<Owner> CreateOwner(string name) =>
        await CampaignApp.Read<Owner>(await app.Send(HttpMethod.Post, "/owners", new { Name = name }));

    private async Task<PageableReadOnlyCollection<T>> Page<T>(string url, object body) =>
        await CampaignApp.Read<PageableReadOnlyCollection<T>>(await app.Send(HttpMethod.Post, url, body));

    /// <summary>
    /// Names are trimmed on create and update. Empty names and names that clash with an existing
    /// owner after trimming are refused with 400.
    /// </summary>
    [Fact]
    public async Task Owner_create_and_update_trim_and_reject_empty_and_duplicate_names()
    {
        var acme = await CreateOwner(" Acme ");
        Assert.Equal("Acme", acme.Name);
        Assert.Equal(0u, (await CampaignApp.Read<Owner>(await app.Send(HttpMethod.Get, $"/owners/{acme.Id}"))).Campaigns.TotalCount);
        // "Acme" clashes with the " Acme " created above once that is trimmed. "" is empty.
        foreach (var name in new[] { "Acme", "" })
            Assert.Equal(HttpStatusCode.BadRequest, (await app.Send(HttpMethod.Post, "/owners", new { Name = name })).StatusCode);

        var other = await CreateOwner("Other");
        // On update " Acme" trims to another owner's name, and " " trims to empty.
        foreach (var name in new[] { " Acme", " " })
            Assert.Equal(HttpStatusCode.BadRequest, (await app.Send(HttpMethod.Put, $"/owners/{other.Id}", new { Name = name })).StatusCode);
        // Renaming an owner to its own name plus a trailing space is accepted and stored trimmed.
        var same = await CampaignApp.Read<Owner>(await app.Send(HttpMethod.Put, $"/owners/{other.Id}", new { Name = "Other " }));
        Assert.Equal("Other", same.Name);
    }

    [Fact]
    public async Task Owner_page_counts_live_campaigns_and_suggest_filters()
    {
        var a = await CreateOwner("page-a");
        var b = await CreateOwner("page-b");
        await Seed(db => db.Campaigns.AddRange(NewCampaign(a.Id), NewCampaign(a.Id), NewCampaign(a.Id, deleted: true)));

        // "PAGE" matches both owners regardless of case. Sorted by name ascending, page-a comes
        // first. Its deleted campaign is left out of the count of 2.
        var page = await Page<Owner>("/owners/page", new { Name = "PAGE", SortBy = CampaignOwnersSortOptions.Name, SortDirection = SortOptionsDirection.Asc });
        Assert.Equal([("page-a", 2u), ("page-b", 0u)], page.Items.Select(x => (x.Name, x.Campaigns.TotalCount)));
        Assert.Equal(2u, (await CampaignApp.Read<Owner>(await app.Send(HttpMethod.Get, $"/owners/{a.Id}"))).Campaigns.TotalCount);

        // "ge-b" occurs only in the middle of "page-b", so suggestions match anywhere in the name,
        // not just at the start.
        var suggest = await Page<IdNameDto>("/owners/suggestions", new { Name = "ge-b" });
        Assert.Equal([b.Id], suggest.Items.Select(x => x.Id));
    }

    [Fact]
    public async Task Owner_delete_is_refused_while_live_campaigns_remain()
    {
        var busy = await CreateOwner("busy");
        var idle = await CreateOwner("idle");
        await Seed(db => db.Campaigns.AddRange(NewCampaign(busy.Id), NewCampaign(idle.Id, deleted: true)));

        var refused = await app.Send(HttpMethod.Delete, $"/owners/{busy.Id}");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The refusal body contains the key "hasCampaigns".
        Assert.Contains("hasCampaigns", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Delete, $"/owners/{idle.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Send(HttpMethod.Get, $"/owners/{idle.Id}")).StatusCode);
        // An owner with only a deleted campaign can be deleted. After that it reads as 404, and
        // its name can be used again for a new owner.
        Assert.Equal("idle", (await CreateOwner("idle")).Name);
    }

    [Fact]
    public async Task Tag_suggestions_match_a_lower_cased_prefix()
    {
        var now = DateTime.UtcNow;
        await Seed(db => db.CampaignTags.AddRange(
            new CampaignTag { Id = Guid.NewGuid(), Name = "salt", CreatedAt = now },
            new CampaignTag { Id = Guid.NewGuid(), Name = "sale", CreatedAt = now.AddMinutes(1) },
            new CampaignTag { Id = Guid.NewGuid(), Name = "upsale", CreatedAt = now }));

        // " SAL " is trimmed and lower-cased and used as a prefix, so "upsale" is left out.
        // Results come sorted by name by default.
        var byName = await Page<IdNameDto>("/tags/suggestions", new { Name = " SAL " });
        Assert.Equal(["sale", "salt"], byName.Items.Select(x => x.Name));
        // SortBy 1 with a page of one returns the newest match, "sale", created a minute after
        // "salt". TotalCount still counts both matches.
        var newest = await Page<IdNameDto>("/tags/suggestions", new { Name = "sal", SortBy = 1, PageCount = 1 });
        Assert.Equal((2u, "sale"), (newest.TotalCount, newest.Items.Single().Name));
    }

    [Fact]
    public async Task Currency_page_lists_distinct_codes_by_prefix()
    {
        await Seed(db => db.Campaigns.AddRange(NewCampaign(currency: "RUB"), NewCampaign(currency: "RUB"),
            NewCampaign(currency: "RUR"), NewCampaign(currency: "USD"), NewCampaign()));

        // The currency page lists distinct codes, so the two RUB campaigns give one entry. The
        // campaign with no currency adds nothing.
        var ru = await Page<IdNameDto>("/currencies/page", new { Name = " RU" });
        Assert.Equal("2: RUB RUR", $"{ru.TotalCount}: {string.Join(' ', ru.Items.Select(x => x.Name))}");
        // The three distinct codes are RUB, RUR and USD. With two per page, Page 1 is the second
        // page and holds only USD.
        var all = await Page<IdNameDto>("/currencies/page", new { Page = 1, PageCount = 2 });
        Assert.Equal("3: USD", $"{all.TotalCount}: {string.Join(' ', all.Items.Select(x => x.Name))}");
    }
}
