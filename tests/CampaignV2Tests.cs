/*
 * End-to-end tests of the /campaigns/v2 HTTP routes, run against the CampaignApp fixture. Each
 * test first calls Seed to write product groups, KKT lists and publishers straight into the
 * database. It then builds a request body with Body and sends it through app.Send. Results are
 * checked through the read routes, and at times through the database rows via Db. Every test seeds
 * fresh GUIDs, so tests sharing one fixture don't see each other's lists or publishers. The
 * empty-database class needs a fixture where Seed has never run.
 */
using System.Net;
using Campaign.Management.Campaigns;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Management.Contracts;
using Campaign.Management.Contracts.Campaigns.Mechanics;
using Campaign.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Campaign.Management.Tests;

public class CampaignV2Tests(CampaignApp app) : IClassFixture<CampaignApp>
{
    /// <summary>
    /// Each call opens its own DI scope, so every piece of work gets a fresh CampaignDbContext.
    /// Nothing cached by the HTTP requests or by earlier checks leaks into the query.
    /// </summary>
    private async Task<T> Db<T>(Func<CampaignDbContext, Task<T>> work)
    {
        using var scope = app.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<CampaignDbContext>());
    }

    // What the platform writes: a product group, KKT lists and publishers.
    private Task<(Guid[] Kkt, Guid[] Pub)> Seed() => Db(async db =>
    {
        // Two KKT lists and two publishers are enough for a test to put one list in Include and
        // the other in Exclude, or to move a campaign from one publisher to the other. The facet
        // group row only has to exist; its code is never read back.
        Guid[] kkt = [Guid.NewGuid(), Guid.NewGuid()], pub = [Guid.NewGuid(), Guid.NewGuid()];
        db.FacetGroups.Add(new FacetGroup { Id = Guid.NewGuid(), Code = "seed", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        db.KktLists.AddRange(kkt.Select(id => new KktList { Id = id }));
        db.Publishers.AddRange(pub.Select(id => new Publisher { Id = id }));
        await db.SaveChangesAsync();
        return (kkt, pub);
    });

    /// <summary>
    /// The name is derived as "n" + code, so the create test can check that the name survives a
    /// round trip ("fg1" becomes "nfg1").
    /// </summary>
    private static object Facet(string code) => new { CampaignProductCode = code, Name = "n" + code, IsRewardable = true };
    /// <summary>
    /// When id is null the server creates a new mechanic row. Passing an existing mechanic id lets
    /// an edit keep that row. The decimal goal 100.5 checks that the fraction is kept.
    /// </summary>
    private static object Mech(string code, Guid? id = null) => new
    {
        Id = id, Code = code, Name = code, Type = MechanicsType.Accumulative, MechanicsType = CampaignMechanicsType.Stairs,
        Stages = new[] { new { Goal = 100.5m, Reward = 10L } }
    };
    /// <summary>
    /// Wraps bare GUIDs in the { Items: [{ Id }] } shape used by the KKT include and exclude lists.
    /// </summary>
    private static object Ids(IEnumerable<Guid> ids) => new { Items = ids.Select(id => new { Id = id }) };

    /// <summary>
    /// The optional collections fall back to one facet "fg1", one additional group "ag1" and one
    /// mechanic "m1". Tags default to " Sale " and "new", which lets the reads check trimming and
    /// lower-casing. Start 1000 and Finish 2000 come back from the interval route.
    /// </summary>
    private static object Body(string code, Guid[] include, Guid[] exclude, Guid[] pub, object[]? facets = null,
        object[]? mechanics = null, object[]? additional = null, string[]? tags = null) => new
    {
        Code = code, Name = "name " + code, Start = 1000L, Finish = 2000L, Priority = 3,
        CampaignType = CampaignType.Partner, Tags = tags ?? [" Sale ", "new"], PublisherIds = new { Items = pub },
        KktLists = new { Include = Ids(include), Exclude = Ids(exclude) },
        FacetGroupsList = new { Items = facets ?? [Facet("fg1")] },
        AdditionalGroupsList = new { Items = additional ?? [new { CampaignProductCode = "ag1" }] },
        MechanicsList = new { Items = mechanics ?? [Mech("m1")] },
    };

    /// <summary>
    /// Fails the test unless the POST answers 200. It returns the created id with the full output,
    /// so callers can reach child ids such as the mechanic and additional group ids.
    /// </summary>
    private async Task<(Guid Id, CampaignOutputDto Dto)> Create(object body)
    {
        var response = await app.Send(HttpMethod.Post, "/campaigns/v2", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var dto = await CampaignApp.Read<CampaignOutputDto>(response);
        return (dto.Id!.Value, dto);
    }

    /// <summary>
    /// The status code isn't checked here, so callers that expect an error use app.Send directly.
    /// </summary>
    private async Task<T> Get<T>(string url) => await CampaignApp.Read<T>(await app.Send(HttpMethod.Get, url));

    [Fact]
    public async Task Create_is_read_back_by_both_reads_combined_and_not_and_the_interval()
    {
        var (kkt, pub) = await Seed();
        var (id, _) = await Create(Body("read", [kkt[0]], [kkt[1]], [pub[1], pub[0]]));

        // Both read routes are run with showCombinedCampaigns false and true. Every field except
        // the KKT lists must come back the same either way.
        foreach (var combined in new[] { false, true })
        {
            var v1 = await Get<CampaignOutputDto>($"/campaigns/v2/{id}/output?showCombinedCampaigns={combined}");
            Assert.Equal(("name read", "read", 1000L, 2000L, 3, CampaignType.Partner), (v1.Name, v1.Code, v1.Start, v1.Finish, v1.Priority, v1.CampaignType));
            // " Sale " is stored trimmed and lower-cased. Ordering makes the check independent of
            // the order in which tags are returned.
            Assert.Equal(["new", "sale"], v1.Tags.Order());
            // The publishers were sent as [pub1, pub0] but come back in sorted order, with
            // TotalCount matching the two items.
            Assert.Equal(pub.Order(), v1.PublisherIds.Items);
            Assert.Equal(2u, v1.PublisherIds.TotalCount);
            Assert.Equal(("fg1", "nfg1", true), v1.FacetGroupsList!.Items.Select(f => (f.CampaignProductCode, f.Name, f.IsRewardable)).Single());
            Assert.Equal(("ag1", false), v1.AdditionalGroupsList!.Items.Select(a => (a.CampaignProductCode, a.IsRewardable)).Single());
            var mechanics = Assert.Single(v1.MechanicsList!.Items);
            Assert.Equal(("m1", 100.5m, 10L), (mechanics.Code, mechanics.Stages.Single().Goal, mechanics.Stages.Single().Reward));
            // The combined form leaves the KKT lists out.
            Assert.Equal(combined ? [] : [kkt[0]], v1.KktLists!.Include.Items.Select(k => k.Id));
            Assert.Equal(combined ? [] : [kkt[1]], v1.KktLists.Exclude!.Items.Select(k => k.Id));

            // The second read route returns CampaignDtoV2, a separate shape. Here publishers are a
            // plain GUID list, and the default facet group version must point at the only facet
            // group's CampaignFacetGroupId.
            var v2 = await Get<CampaignDtoV2>($"/campaigns/v2/{id}?showCombinedCampaigns={combined}");
            Assert.Equal((id, "name read", 1000L, 2000L, 3), (v2.Id, v2.Name, v2.Start, v2.Finish, v2.Priority));
            Assert.Equal(pub.Order(), v2.PublisherIds);
            Assert.Equal("fg1", v2.FacetGroupsList.Items.Single().CampaignProductCode);
            Assert.Equal(v2.FacetGroupsList.Items.Single().CampaignFacetGroupId, v2.DefaultFacetGroupVersion.Id);
            Assert.Equal(["new", "sale"], v2.Tags.Order());
            Assert.Equal("m1", v2.MechanicsList.Items.Single().Code);
            Assert.Equal(combined ? [] : [kkt[0]], v2.KktLists.Include.Items.Select(k => k.Id));
        }

        // The interval arrives as a serialized tuple, Item1 being the start and Item2 the finish,
        // with Item3 null for this campaign. An unknown id still answers 200 rather than an error.
        var interval = await Get<JObject>($"/campaigns/v2/{id}/interval");
        Assert.Equal((1000L, 2000L, null), ((long?)interval["Item1"], (long?)interval["Item2"], (long?)interval["Item3"]));
        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Get, $"/campaigns/v2/{Guid.NewGuid()}/interval")).StatusCode);
    }

    [Fact]
    public async Task List_filters_by_kkt_list_combined_and_not()
    {
        var (kkt, pub) = await Seed();
        var (a, _) = await Create(Body("list-a", [kkt[0], kkt[1]], [kkt[1]], [pub[0]]));
        var (b, _) = await Create(Body("list-b", [kkt[1]], [], [pub[0]]));

        // Ids are sorted so the comparison doesn't depend on the list route's order.
        async Task<Guid[]> List(string query) =>
            (await Get<CampaignShortDto[]>("/campaigns/v2" + query)).Select(c => c.Id).Order().ToArray();

        // Campaign a has kkt[1] in both Include and Exclude, and the plain filter on kkt[1] leaves
        // it out. Only b, which just includes kkt[1], is returned.
        Assert.Equal([b], await List($"?kktListId={kkt[1]}"));
        // With showCombinedCampaigns=true the same kkt[1] filter returns both a and b.
        Assert.Equal(new[] { a, b }.Order(), await List($"?kktListId={kkt[1]}&showCombinedCampaigns=true"));
        Assert.Equal([a], await List($"?kktListId={kkt[0]}"));
        // The unfiltered list may hold campaigns from other tests in the shared fixture, so the
        // row is picked out by id.
        var row = Assert.Single(await Get<CampaignShortDto[]>("/campaigns/v2"), c => c.Id == a);
        Assert.Equal(("list-a", 1000L, 2000L, 3), (row.Code, row.Start, row.Finish, row.Priority));
        Assert.Equal(["new", "sale"], row.Tags.Order());
    }

    [Fact]
    public async Task Edit_keeps_matched_children_and_saves_new_ones_as_rows()
    {
        var (kkt, pub) = await Seed();
        var (id, created) = await Create(Body("edit", [kkt[0]], [kkt[1]], [pub[0]]));
        var m1 = created.MechanicsList!.Items.Single().Id!.Value;
        var ag1 = created.AdditionalGroupsList!.Items.Single().Id;

        // Children are matched differently on edit. Mechanic m1 and group ag1 carry their existing
        // ids and must be kept. m2 has no id and ag2 has Guid.Empty, so both must be saved as new
        // rows. Facets are sent by code only, and tags are replaced by ["new", "extra"].
        var edit = Body("edit", [kkt[1]], [], [pub[0], pub[1]], [Facet("fg1"), Facet("fg2")], [Mech("m1", m1), Mech("m2")],
            [new { Id = ag1, CampaignProductCode = "ag1" }, new { Id = Guid.Empty, CampaignProductCode = "ag2" }], ["new", "extra"]);
        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Put, $"/campaigns/v2/{id}", edit)).StatusCode);

        var read = await Get<CampaignOutputDto>($"/campaigns/v2/{id}/output");
        Assert.Equal(["fg1", "fg2"], read.FacetGroupsList!.Items.Select(f => f.CampaignProductCode).Order());
        Assert.Equal(["ag1", "ag2"], read.AdditionalGroupsList!.Items.Select(f => f.CampaignProductCode).Order());
        Assert.Equal(pub.Order(), read.PublisherIds.Items);
        Assert.Equal([kkt[1]], read.KktLists!.Include.Items.Select(k => k.Id));
        Assert.Equal(["extra", "new"], read.Tags.Order());
        Assert.Equal(["extra", "new"], (await Get<CampaignShortDto[]>("/campaigns/v2")).Single(c => c.Id == id).Tags.Order());
        // The mechanics are keyed by code so the kept id of m1 and the new id of m2 can be checked
        // apart.
        var mechanics = read.MechanicsList!.Items.ToDictionary(m => m.Code, m => m.Id);
        Assert.Equal(m1, mechanics["m1"]);
        Assert.NotEqual(m1, mechanics["m2"]);
        // Exactly two mechanic rows for the campaign show that the edit updated m1 in place rather
        // than adding a copy.
        Assert.Equal(2, await Db(db => db.CampaignMechanics.CountAsync(m => m.CampaignId == id)));

        // Taking back what the edit dropped, and renaming a kept product group.
        edit = Body("edit", [kkt[0]], [kkt[1]], [pub[0]], [new { CampaignProductCode = "fg1", Name = "renamed", IsRewardable = true }], [Mech("m1", m1)]);
        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Put, $"/campaigns/v2/{id}", edit)).StatusCode);
        read = await Get<CampaignOutputDto>($"/campaigns/v2/{id}/output");
        // The first edit had moved kkt[1] into Include. After this edit Include holds kkt[0] again
        // and Exclude holds kkt[1], in that order.
        Assert.Equal([kkt[0], kkt[1]], read.KktLists!.Include.Items.Concat(read.KktLists.Exclude!.Items).Select(k => k.Id));
        // This body falls back to the default tags, so the tags replaced by the first edit come
        // back, trimmed and lower-cased as on create.
        Assert.Equal(["new", "sale"], read.Tags.Order());
        Assert.Equal("renamed", read.FacetGroupsList!.Items.Single().Name);
    }

    [Fact]
    public async Task MassUpdate_moves_publisher_links_without_duplicates()
    {
        var (kkt, pub) = await Seed();
        Guid[] ids = [(await Create(Body("mass-a", [kkt[0]], [], [pub[0]]))).Id, (await Create(Body("mass-b", [kkt[0]], [], [pub[0]]))).Id];
        var url = $"/campaigns/v2?ids={ids[0]}&ids={ids[1]}";
        // The same PATCH is sent twice. The later Single calls on the link rows would throw if the
        // repeat had added a second link for pub[1].
        for (var i = 0; i < 2; i++)
            Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Patch, url, new { Name = "mass", Priority = 7, PublisherIds = new[] { pub[1] } })).StatusCode);

        foreach (var id in ids)
        {
            var read = await Get<CampaignOutputDto>($"/campaigns/v2/{id}/output");
            Assert.Equal(("mass", 7, pub[1]), (read.Name, read.Priority, read.PublisherIds.Items.Single()));
            // A PATCH without PublisherIds must leave the publisher links as they are.
            Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Patch, $"/campaigns/v2?ids={id}", new { Name = "mass" })).StatusCode);
            Assert.Equal(pub[1], (await Get<CampaignOutputDto>($"/campaigns/v2/{id}/output")).PublisherIds.Items.Single());
            // Links are soft-deleted rather than removed. The row for pub[0] stays with DeletedAt
            // set, and the row for pub[1] stays live.
            var links = await Db(db => db.PublisherCampaigns.Where(l => l.CampaignId == id).ToListAsync());
            Assert.NotNull(links.Single(l => l.PublisherId == pub[0]).DeletedAt);
            Assert.Null(links.Single(l => l.PublisherId == pub[1]).DeletedAt);
        }
    }

    [Fact]
    public async Task Delete_soft_deletes_campaign_and_children_and_rejects_unknown_ids()
    {
        var (kkt, pub) = await Seed();
        var (id, _) = await Create(Body("delete", [kkt[0]], [], [pub[0]]));
        Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Delete, $"/campaigns/v2/{id}")).StatusCode);

        Assert.DoesNotContain(await Get<CampaignShortDto[]>("/campaigns/v2"), c => c.Id == id);
        // The campaign row still exists after the delete, only marked with DeletedAt. That is why
        // it drops out of the list route while SingleAsync still finds it.
        Assert.NotNull(await Db(db => db.Campaigns.Where(c => c.Id == id).Select(c => c.DeletedAt).SingleAsync()));
        Assert.All(await Db(db => db.CampaignMechanics.Where(m => m.CampaignId == id).ToListAsync()), m => Assert.NotNull(m.DeletedAt));
        // Deleting an unknown id answers 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send(HttpMethod.Delete, $"/campaigns/v2/{Guid.NewGuid()}")).StatusCode);
    }
}

/// <summary>
/// Kept in its own class so that it gets its own CampaignApp fixture instance. That instance must
/// not hold the rows that CampaignV2Tests seeds.
/// </summary>
public class CampaignV2EmptyDatabaseTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    [Fact]
    public async Task Create_on_an_empty_database_answers_400_naming_each_missing_kind()
    {
        // A create with only Code and Name, sent while no product group, KKT list or publisher
        // exists.
        var response = await app.Send(HttpMethod.Post, "/campaigns/v2", new { Code = "c", Name = "c" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The message holds one sentence for each missing kind, in the order product groups, KKT
        // lists, publishers, and ends with a trailing space.
        Assert.Equal("Не создано ни одной группы товаров. Не создано ни одного списка ККТ. Не создано ни одного поставщика. ",
            (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["Message"]);
    }
}
