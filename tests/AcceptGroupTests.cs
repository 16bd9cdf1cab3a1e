/*
 * Exercises the accept-group endpoints against one CampaignApp fixture that all tests of the class
 * share. The tests cover creating groups with prohibitions that both sides see, name-filtered
 * suggestions and paging, updates that add and retire prohibitions, and deletion. Create,
 * Prohibited and Update send requests through the fixture and parse Newtonsoft JSON responses. Db
 * opens its own DI scope to seed or check CampaignDbContext rows directly. Each test gives its
 * groups a distinct name prefix, so name filters see only that test's groups.
 */
using System.Net;
using Campaign.Management.Contracts.AcceptGroups;
using Campaign.Storage;
using Core.Contracts.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using Group = Campaign.Management.Contracts.AcceptGroups.GetAcceptGroupsPageResponseElement;

namespace Campaign.Management.Tests;

public class AcceptGroupTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    /// <summary>
    /// Asserts a 200 before parsing, so a rejected create fails here and not on a later property
    /// read. Because of params, callers may pass no ids for a group without prohibitions.
    /// </summary>
    private async Task<Group> Create(string name, params Guid[] prohibits)
    {
        var response = await app.Send(HttpMethod.Post, "/accept-groups", new { Name = name, ProhibitsGroupsWithIds = prohibits });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await CampaignApp.Read<Group>(response);
    }

    /// <summary>
    /// Reads the group by id and sorts its prohibited ids, so assertions do not depend on the order
    /// the response lists them in.
    /// </summary>
    private async Task<Guid[]> Prohibited(Guid id) =>
        (await CampaignApp.Read<Group>(await app.Send(HttpMethod.Get, $"/accept-groups/{id}"))).ProhibitsGroupsWithIds.Order().ToArray();

    /// <summary>
    /// Each call gets a fresh scope, so the context is resolved anew and disposed with the scope
    /// when the awaited query finishes.
    /// </summary>
    private async Task<T> Db<T>(Func<CampaignDbContext, Task<T>> use)
    {
        using var scope = app.Services.CreateScope();
        return await use(scope.ServiceProvider.GetRequiredService<CampaignDbContext>());
    }

    /// <summary>
    /// Unlike Create, the status is not checked; the response body is parsed directly.
    /// </summary>
    private async Task<Group> Update(Guid id, object body) =>
        await CampaignApp.Read<Group>(await app.Send(HttpMethod.Put, $"/accept-groups/{id}", body));

    [Fact]
    public async Task Create_stores_prohibitions_seen_from_both_groups_and_rejects_unknown_ids()
    {
        // A group with no prohibitions, which the next group then prohibits from its own side.
        var a = await Create("cr-a");
        var b = await Create("cr-b", a.Id);
        Assert.Equal(1, b.SimultaneousAcceptsCount);
        Assert.Equal([a.Id], b.ProhibitsGroupsWithIds);
        // Group a was never given b, yet it reports b, so one stored prohibition is visible from
        // both groups.
        Assert.Equal([b.Id], await Prohibited(a.Id));

        // One unknown id among known ones rejects the whole create with 400, and the first error
        // carries the message "notFound".
        var unknown = await app.Send(HttpMethod.Post, "/accept-groups", new { Name = "cr-c", ProhibitsGroupsWithIds = new[] { a.Id, Guid.NewGuid() } });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("notFound", (string?)JObject.Parse(await unknown.Content.ReadAsStringAsync())["Errors"]![0]!["ErrorMessage"]);
    }

    [Fact]
    public async Task Suggest_and_page_filter_by_name_and_sort()
    {
        var beta = await Create("list-beta");
        var alpha = await Create("list-alpha");
        // This name does not contain "list", so it must not appear in either filtered result
        // below.
        await Create("other");

        // The filter "LIST" matches the lower-case names, so name matching ignores case. Alpha
        // comes before beta even though beta was created first.
        var suggest = await CampaignApp.Read<PageableReadOnlyCollection<IdNameDto>>(
            await app.Send(HttpMethod.Post, "/accept-groups/suggestions", new { Name = "LIST" }));
        Assert.Equal(["list-alpha", "list-beta"], suggest.Items.Select(x => x.Name));

        var page = await CampaignApp.Read<PageableReadOnlyCollection<Group>>(await app.Send(HttpMethod.Post, "/accept-groups/page",
            new { Name = "list", SortBy = GetAcceptGroupsPageRequest.SortType.CreatedAt, PageCount = 1 }));
        // TotalCount counts both matching groups while Items holds only one, alpha.
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([alpha.Id], page.Items.Select(x => x.Id));
        // With no SortBy and a descending direction, the order is the reverse of the suggestion
        // order above.
        page = await CampaignApp.Read<PageableReadOnlyCollection<Group>>(await app.Send(HttpMethod.Post, "/accept-groups/page",
            new { Name = "list", SortDirection = SortOptionsDirection.Desc }));
        Assert.Equal([beta.Id, alpha.Id], page.Items.Select(x => x.Id));
    }

    [Fact]
    public async Task Update_adds_and_retires_prohibitions_in_both_directions()
    {
        var a = await Create("up-a");
        // The stored prohibition row is recorded from b's side, pointing at a.
        var b = await Create("up-b", a.Id); // row b→a
        var c = await Create("up-c");
        var d = await Create("up-d");

        // Lists b, whose prohibition already exists from b's side, together with the new c.
        var updated = await Update(a.Id, new { IsAutomaticallyAcceptable = true, ProhibitsGroupsWithIds = new[] { b.Id, c.Id } });
        Assert.Equal(("up-a", true), (updated.Name, updated.IsAutomaticallyAcceptable));
        Assert.Equal(new[] { b.Id, c.Id }.Order(), await Prohibited(a.Id));
        Assert.Equal([a.Id], await Prohibited(c.Id));
        // Only live rows (DeletedAt null) touching a are counted. The result is 2: the existing
        // b→a row and a new row for c. A second row for the b pair would make it 3.
        Assert.Equal(2, await Db(db => db.AcceptGroupProhibitions.CountAsync(x => x.DeletedAt == null && (x.FirstGroupId == a.Id || x.SecondGroupId == a.Id))));

        // Replacing the list with d retires the b and c prohibitions; the next asserts confirm
        // they are gone from both sides.
        await Update(a.Id, new { Name = "up-a2", ProhibitsGroupsWithIds = new[] { d.Id } });
        Assert.Equal([d.Id], await Prohibited(a.Id));
        Assert.Empty(await Prohibited(b.Id));
        Assert.Empty(await Prohibited(c.Id));
        Assert.Equal([a.Id], await Prohibited(d.Id));

        // An empty list leaves d's prohibition and the name as they were, while
        // IsAutomaticallyAcceptable, which is omitted here, reads back false.
        updated = await Update(a.Id, new { ProhibitsGroupsWithIds = Array.Empty<Guid>() });
        Assert.Equal(("up-a2", false), (updated.Name, updated.IsAutomaticallyAcceptable));
        Assert.Equal([d.Id], updated.ProhibitsGroupsWithIds);
    }

    [Fact]
    public async Task Delete_retires_the_group_its_prohibitions_and_campaign_links()
    {
        var a = await Create("del-a");
        var b = await Create("del-b", a.Id);
        var c = await Create("del-c");
        // After this update a prohibits both b and c, so the delete below has prohibitions in both
        // directions to retire.
        await Update(a.Id, new { ProhibitsGroupsWithIds = new[] { b.Id, c.Id } });
        var campaignId = Guid.NewGuid();
        // The campaign and its link to a are written straight through the context and saved in
        // this scope.
        await Db(db =>
        {
            db.Campaigns.Add(new Storage.Campaign { Id = campaignId, Code = "del", Name = "del", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            db.Add(new CampaignAcceptGroup { Id = Guid.NewGuid(), CampaignId = campaignId, AcceptGroupId = a.Id, CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Delete, $"/accept-groups/{a.Id}")).StatusCode);
        // A deleted group is no longer found by id.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Send(HttpMethod.Get, $"/accept-groups/{a.Id}")).StatusCode);
        Assert.Empty(await Prohibited(b.Id));
        Assert.Empty(await Prohibited(c.Id));
        // SingleAsync expects exactly one link row in this class's database. A non-null DeletedAt
        // shows the link was retired rather than removed.
        Assert.NotNull(await Db(db => db.Set<CampaignAcceptGroup>().Select(x => x.DeletedAt).SingleAsync()));
    }
}
