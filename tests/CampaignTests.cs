/*
 * Drives the campaign endpoints end to end through the shared CampaignApp fixture. Outcomes are
 * checked in HTTP responses, database rows, facet-group events from the in-memory bus and audit
 * events. Ok sends a request and fails with the response body when the status is not a success. Db
 * runs an action on a freshly scoped context and then saves. KktListClient, RetailersGroupsData,
 * the bus publisher and AuditEvents are filled or read through app.Get. All tests share one
 * database, so each uses its own code prefix or counts events from a snapshot taken before acting.
 */
using System.Net;
using Campaign.Contracts;
using Campaign.Management.Campaigns;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.RabbitMqTransport;
using SortDirectionType = Core.Contracts.SortDirectionType;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Platform.Audit.Contracts;
using Platform.Retailers.Contracts.RetailersGroups.GetPage;
using Xunit;
using KktListClient = Platform.Retailers.Internal.Client.KktListClient;
using RetailerKktList = Platform.Retailers.Internal.Client.KktList;

namespace Campaign.Management.Tests;

public class CampaignTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Patch = HttpMethod.Patch;

    /// <summary>
    /// The response body becomes the assertion message, so a server validation error is shown when
    /// a call fails. The user defaults to "tester".
    /// </summary>
    private async Task<T> Ok<T>(HttpMethod method, string url, object? body = null, string user = "tester")
    {
        var response = await app.Send(method, url, body, user);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await CampaignApp.Read<T>(response);
    }

    private Task<CampaignOutputDto> Read(Guid id) => Ok<CampaignOutputDto>(Get, $"/campaigns/{id}");
    private Task<CampaignOutputDto> Create(CampaignDto dto) => Ok<CampaignOutputDto>(Post, "/campaigns", dto);

    /// <summary>
    /// SaveChanges runs after every action, so entities added inside it are persisted. For
    /// read-only or ExecuteUpdate actions there is nothing pending to save. The result is returned
    /// after saving, and the scope disposes the context.
    /// </summary>
    private T Db<T>(Func<CampaignDbContext, T> action)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CampaignDbContext>();
        var result = action(db);
        db.SaveChanges();
        return result;
    }

    /// <summary>
    /// Stores a publisher holding only its id and returns that id for use in PublisherIds.
    /// </summary>
    private Guid Publisher() => Db(db => db.Publishers.Add(new() { Id = Guid.NewGuid() }).Entity.Id);

    /// <summary>
    /// Adds the list to the KktListClient's in-memory store without touching the database.
    /// Campaigns can then reference the id, and reads resolve its name from that store.
    /// </summary>
    private Guid KktList(string name)
    {
        var id = Guid.NewGuid();
        app.Get<KktListClient>().KktLists.Add(new RetailerKktList { Id = id, Name = name });
        return id;
    }

    /// <summary>
    /// Posts a body with just Name to the given endpoint and reads Id from the JSON reply. It is
    /// used for accept groups and owners.
    /// </summary>
    private async Task<Guid> Id(string url, string name) => (Guid)(await Ok<JObject>(Post, url, new { Name = name }))["Id"]!;

    /// <summary>
    /// Repeats an ids parameter per id, so two ids give "ids=x&amp;ids=y". The request is sent as
    /// "mass-user", so audit events from mass updates can be matched by user name.
    /// </summary>
    private Task<TotalAndAffectedCountDto> Mass(CampaignMassUpdateRequest request, params Guid?[] ids) =>
        Ok<TotalAndAffectedCountDto>(Patch, "/campaigns/mass?" + string.Join("&", ids.Select(x => $"ids={x}")), request, "mass-user");

    /// <summary>
    /// Casts the registered publisher to its in-memory type to read what was published. Callers
    /// take Count before an action and Skip that many afterwards.
    /// </summary>
    private List<FacetGroupChangedEvent> Events() =>
        ((InMemoryBusPublisher<FacetGroupChangedEvent>)app.Get<IBusPublisher<FacetGroupChangedEvent>>()).Published.ToList();

    /// <summary>
    /// Builds a draft campaign with one default mechanics "m1" and a facet group "g1", the group
    /// only for BrandShop and Metro. Publishers are wrapped with a count of 1 when given and are
    /// null otherwise. The edit runs last, so it can override any default.
    /// </summary>
    private static CampaignDto Dto(string code, Guid? publisher, Action<CampaignDto>? edit = null,
        CampaignObjectType type = CampaignObjectType.BrandShop)
    {
        var dto = new CampaignDto
        {
            Type = CampaignType.VisibleAndCounting, ObjectType = type, Status = CampaignStatus.Draft, Code = code, Name = "Name " + code,
            ProductsTitle = "title", Currency = "rub", Budget = 1000, StartedAt = new(2025, 1, 1), FinishedAt = new(2025, 12, 31),
            TaxationTypes = [], PublisherIds = publisher is { } p ? new(1, [p]) : null, Mechanics = [Mechanics("m1", true)],
            FacetGroups = type is CampaignObjectType.BrandShop or CampaignObjectType.Metro ? new(1, [Group("g1", true)]) : null
        };
        edit?.Invoke(dto);
        return dto;
    }

    /// <summary>
    /// A group campaign needs no budget, mechanics or publishers, only its child. A null child
    /// throws at Value.
    /// </summary>
    private static CampaignDto GroupDto(string code, Guid? child) => Dto(code, null, d =>
    {
        d.Budget = 0;
        d.Mechanics = [];
        d.GroupCampaign = new() { Restrictions = new(), ChildrenCampaignIds = [child!.Value] };
    }, CampaignObjectType.GroupCampaign);

    /// <summary>
    /// Two additional groups with a count of 2; only "a1" is rewardable and carries a criterion min
    /// of 5.
    /// </summary>
    private static CampaignDto AdditionalDto(string code, Guid publisher) => Dto(code, publisher, d => d.AdditionalCampaignGroups = new(2,
    [
        new() { CampaignProductCode = "a1", IsRewardable = true, Criteria = new() { Values = new Dictionary<string, JToken> { ["min"] = 5 } } },
        new() { CampaignProductCode = "a2" }
    ]), CampaignObjectType.AdditionalCampaign);

    /// <summary>
    /// Class ids are new on every call, so two groups with the same code still differ in their
    /// class ids.
    /// </summary>
    private static CampaignDtoFacetGroup Group(string code, bool rewardable) => new()
    {
        Name = "group " + code, CampaignProductCode = code, IsRewardable = rewardable, IncludeClassIds = [Guid.NewGuid()],
        ExcludeClassIds = [Guid.NewGuid()], FacetCriteria = new() { CriteriaGroups = [new() { BrandNames = ["brand-" + code] }] }
    };

    /// <summary>
    /// The default goal of 10.456 is read back as 10.46 in later asserts, so goals are kept to two
    /// decimal places.
    /// </summary>
    private static CampaignDtoMechanicsDefinition Mechanics(string code, bool isDefault, Guid? id = null, decimal goal = 10.456m) => new()
    {
        Id = id, Code = code, Name = "mech " + code, IsDefault = isDefault, Type = MechanicsType.Accumulative, StageGoalType = 0,
        StageRewardType = 0, Stages = [new() { Goal = goal, Reward = 50 }],
        Constraints = new() { MaxAmount = new(5000), MaxTracksCount = new(3) }
    };

    [Fact]
    public async Task Create_stores_what_Get_and_GetByCode_return()
    {
        var (p1, p2, k1) = (Publisher(), Publisher(), KktList("till one"));
        var acceptGroup = await Id("/accept-groups", "accept-create");
        // This earlier campaign already creates the tag "sale". The later create's " Sale " reuses
        // it, which the count of 1 below confirms.
        await Create(Dto("tags-first", p1, d => (d.Tags, d.FacetGroups) = (["sale"], new(1, [Group("g1", false)]))));
        var dto = Dto("create-full", p1, d =>
        {
            d.PublisherIds = new(2, [p1, p2]);
            d.FacetGroups = new(2, [Group("g1", true), Group("g2", false)]);
            // The tags read back as "new" and "sale", so tags are trimmed and lower-cased.
            d.Tags = [" Sale ", "NEW"];
            d.AcceptGroup = new() { Id = acceptGroup };
            d.OnlyForKktLists = [new() { Id = k1 }];
        });
        // Snapshot of the published event count, so only events from the next create are
        // inspected.
        var before = Events().Count;

        var created = await Create(dto);

        var read = await Ok<CampaignOutputDto>(Get, "/campaigns/by-code/create-full");
        // The create response and the code lookup must describe the same stored campaign.
        foreach (var c in new[] { created, read })
        {
            Assert.Equal(created.Id, c.Id);
            var groups = c.FacetGroups.Items.OrderBy(x => x.CampaignProductCode).ToList();
            Assert.Equal([("g1", true), ("g2", false)], groups.Select(x => (x.CampaignProductCode, x.IsRewardable)));
            // Joining the include and exclude ids checks both lists and their order in one
            // comparison.
            Assert.Equal(dto.FacetGroups.Items[0].IncludeClassIds.Concat(dto.FacetGroups.Items[0].ExcludeClassIds),
                groups[0].IncludeClassIds.Concat(groups[0].ExcludeClassIds));
            Assert.Equal(["brand-g1"], groups[0].FacetCriteria.CriteriaGroups!.Single().BrandNames);
            var mechanics = Assert.Single(c.Mechanics);
            Assert.Equal(("m1", true, MechanicsType.Accumulative), (mechanics.Code, mechanics.IsDefault, mechanics.Type));
            // The goal of 10.456 comes back as 10.46.
            Assert.Equal((10.46m, 50L), (mechanics.Stages.Single().Goal!.Value, mechanics.Stages.Single().Reward!.Value));
            Assert.Equal((5000L, 3), (mechanics.Constraints.MaxAmount.Value!.Value, mechanics.Constraints.MaxTracksCount.Value!.Value));
            Assert.Equal(new[] { p1, p2 }.Order(), c.PublisherIds.Items.Order());
            Assert.Equal(["new", "sale"], c.Tags.Order());
            Assert.Equal("accept-create", c.AcceptGroup.Name);
            Assert.Equal(("till one", k1), (c.OnlyForKktLists.Single().Name!, c.OnlyForKktLists.Single().Id));
        }
        Assert.Equal(1, Db(db => db.CampaignTags.Count(x => x.Name == "sale")));
        var events = Events().Skip(before).ToList();
        // One event is expected per created facet group, carrying its id and brand. Both sides are
        // sorted, so event order does not matter.
        Assert.Equal(created.FacetGroups.Items.Select(x => (x.Id, x.FacetCriteria.CriteriaGroups!.Single().BrandNames!.Single())).Order(),
            events.Select(x => (x.NewValue!.FacetGroupId, x.NewValue.FacetCriteria!.CriteriaGroups!.Single().BrandNames!.Single())).Order());
        Assert.All(events, e => Assert.Null(e.OldValue));
        // The mechanics carry ids owned by another campaign, and Create still has to succeed.
        await Create(Dto("create-copy", p1, d => d.Mechanics = read.Mechanics)); // mechanics ids of another campaign
    }

    [Fact]
    public async Task Create_keeps_additional_groups_and_group_children()
    {
        var p = Publisher();
        var additional = await Create(AdditionalDto("create-additional", p));
        var groups = additional.AdditionalCampaignGroups.Items.OrderBy(x => x.CampaignProductCode).ToList();
        Assert.Equal([("a1", true), ("a2", false)], groups.Select(x => (x.CampaignProductCode, x.IsRewardable)));
        Assert.Equal(5, (int)groups[0].Criteria.Values!["min"]);

        var child = await Create(Dto("create-child", p));
        // The group campaign lists the child created just above.
        var group = await Create(GroupDto("create-group", child.Id));
        Assert.Equal([child.Id!.Value], group.GroupCampaign.ChildrenCampaignIds);
        // A second group campaign with the same child is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send(Post, "/campaigns", GroupDto("create-group-2", child.Id))).StatusCode);
    }

    [Fact]
    public async Task Create_answers_400_for_an_empty_code_or_unknown_publisher()
    {
        // Type is switched in the edit, and Stages is cleared afterwards on the built dto.
        var noStages = Dto("no-stages", Publisher(), d => d.Mechanics.Single().Type = MechanicsType.InstantRepeatable);
        noStages.Mechanics.Single().Stages = null!;
        // Each case pairs a rejected dto with the message expected among its errors: an empty
        // code, an unknown publisher, an additional reward with no parts and mechanics without
        // stages.
        foreach (var (dto, message) in new[] { (Dto("", Publisher()), "missing"), (Dto("bad-publisher", Guid.NewGuid()), "invalid"),
                     (Dto("no-reward-parts", Publisher(), d => d.AdditionalRewards = [new()]), "missing"), (noStages, "missing") })
        {
            var response = await app.Send(Post, "/campaigns", dto);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(JObject.Parse(await response.Content.ReadAsStringAsync())["Errors"]!, e => (string?)e["ErrorMessage"] == message);
        }
        // The rejected create left no campaign under that code.
        Assert.False(await Ok<bool>(Get, "/campaigns/by-code/bad-publisher/exists"));
    }

    [Fact]
    public async Task Reads_leave_out_deleted_children_and_count_live_facets()
    {
        var (p1, p2) = (Publisher(), Publisher());
        var c = await Create(Dto("read-one", p1, d => d.PublisherIds = new(2, [p1, p2])));
        var groupId = c.FacetGroups.Items[0].Id;
        // Four facet links are added: two live, one with the link deleted and one whose facet is
        // deleted. The count of 2 below shows both kinds of deletion are excluded.
        foreach (var (link, facet) in new (DateTime?, DateTime?)[] { (null, null), (null, null), (DateTime.UtcNow, null), (null, DateTime.UtcNow) })
            Db(db => db.Add(new FacetGroupFacet { Id = Guid.NewGuid(), FacetGroupId = groupId, DeletedAt = link, Facet = new() { DeletedAt = facet } }));
        Assert.Equal(2, await Ok<int>(Get, $"/campaigns/{c.Id}/facet-groups/{groupId}/count"));
        // An unknown facet group id yields 0 rather than an error.
        Assert.Equal(0, await Ok<int>(Get, $"/campaigns/{c.Id}/facet-groups/{Guid.NewGuid()}/count"));

        // Removing p2 leaves two PublisherCampaigns rows, so the link is retired rather than
        // deleted. Both reads show only p1.
        await Mass(new() { PublisherIds = [p2], PublishersUpdateMode = CampaignPublishersUpdateMode.Remove }, c.Id);
        Assert.Equal(2, Db(db => db.PublisherCampaigns.Count(x => x.CampaignId == c.Id)));
        foreach (var url in new[] { $"/campaigns/{c.Id}", "/campaigns/by-code/read-one" })
            Assert.Equal([p1], (await Ok<CampaignOutputDto>(Get, url)).PublisherIds.Items);
        Assert.Equal(new[] { true, true, false, false }, new[] { await Ok<bool>(Get, $"/campaigns/{c.Id}/exists"),
            await Ok<bool>(Get, "/campaigns/by-code/read-one/exists"), await Ok<bool>(Get, $"/campaigns/{Guid.NewGuid()}/exists"),
            await Ok<bool>(Get, "/campaigns/by-code/read-none/exists") });

        // Every mechanics row is retired directly in the database. The read then shows no
        // mechanics and the facet group as not rewardable.
        Db(db => db.CampaignMechanics.Where(x => x.CampaignId == c.Id).ExecuteUpdate(x => x.SetProperty(m => m.DeletedAt, DateTime.UtcNow)));
        var read = await Read(c.Id!.Value);
        Assert.Equal((0, false), (read.Mechanics.Count, read.FacetGroups.Items.Single().IsRewardable));
    }

    [Fact]
    public async Task Ids_and_codes_are_enumerated_and_looked_up()
    {
        var p = Publisher();
        // Two mechanics, so the lookup below has more than one id and code pair to compare.
        var c = await Create(Dto("ids-one", p, d => d.Mechanics = [Mechanics("m1", true), Mechanics("m2", false)]));
        await Create(Dto("ids-two", p));
        foreach (var url in new[] { $"/campaigns/{c.Id}/ids-codes", "/campaigns/by-code/ids-one/ids-codes" })
        {
            var found = await Ok<CampaignIdCodesOutputDto>(Get, url);
            Assert.Equal((c.Id!.Value, "ids-one"), (found.Id, found.Code));
            Assert.Equal(c.Mechanics.Select(x => (x.Id!.Value, x.Code)).Order(), found.Mechanics!.Select(x => (x.Id, x.Code)).Order());
        }

        // Every campaign row, read straight from the shared database and sorted by id.
        var ids = Db(db => db.Campaigns.Select(x => x.Id).ToList()).Order().ToList();
        // With Size 2, the reply still has to hold every id listed above.
        var all = await Ok<List<CampaignIdCodesOutputDto>>(Post, "/campaigns/ids-codes", new { Pagination = new { Size = 2 } });
        Assert.Equal(ids, all.Select(x => x.Id).Order());
        Assert.Equal("ids-one", all.Single(x => x.Id == c.Id).Code);
        // With the smallest id as Cursor, every other id is returned, so the cursor excludes that
        // id and nothing else.
        var after = await Ok<List<CampaignIdCodesOutputDto>>(Post, "/campaigns/ids-codes", new { Pagination = new { Size = 2, Cursor = ids[0] } });
        Assert.Equal(ids.Skip(1), after.Select(x => x.Id).Order());
    }

    [Fact]
    public async Task GetPage_counts_and_GetAll_pages_skip_no_row()
    {
        var (p, k) = (Publisher(), KktList("till all"));
        for (var i = 0; i < 5; i++)
            await Create(Dto($"all-{i}", p, d => d.OnlyForKktLists = [new() { Id = k }]));
        // Live campaigns in id order, which the scroll below must match exactly.
        var live = Db(db => db.Campaigns.Where(x => x.DeletedAt == null).Select(x => x.Id).ToList()).Order().ToList();
        var page = await Ok<PageableReadOnlyCollection<CampaignOutputDto>>(Post, "/campaigns/page", new { PageCount = 2 });
        // TotalCount covers all live campaigns while Items holds 2.
        Assert.Equal(((uint)live.Count, 2), (page.TotalCount, page.Items.Count));

        var seen = new List<Guid>();
        Guid? last = null;
        // Scrolls two at a time, passing the last id of the forward cursor, until the cursor is
        // null. Matching live exactly shows the pages come in id order with no row skipped or
        // repeated.
        do
        {
            var all = await Ok<CampaignScrollingCollection>(Get, "/campaigns/all?pageSize=2" + (last is { } l ? $"&lastId={l}" : ""));
            seen.AddRange(all.Items.Select(x => x.Id!.Value));
            // The till list name is resolved for each of this test's campaigns on every page.
            Assert.All(all.Items.Where(x => x.Code.StartsWith("all-")), x => Assert.Equal("till all", x.OnlyForKktLists.Single().Name));
            last = all.ForwardCursor?.LastId;
        } while (last != null);
        Assert.Equal(live, seen);
    }

    [Fact]
    public async Task FindMany_filters_and_sorts()
    {
        var (p1, p2) = (Publisher(), Publisher());
        var brand = Db(db => db.Brands.Add(new() { Id = Guid.NewGuid(), Name = "find-brand" }).Entity.Id);
        var (owner, accept) = (await Id("/owners", "find-owner"), await Id("/accept-groups", "find-accept"));
        var a = (await Create(Dto("find-a", p1, d =>
        {
            (d.Name, d.Tags, d.Brand, d.AcceptGroup, d.StartedAt) = ("Alpha", ["x", "y"], new() { Id = brand }, new() { Id = accept }, new(2025, 3, 1));
        }))).Id;
        var b = (await Create(Dto("find-b", p2, d => (d.Name, d.Tags, d.Owner) = ("Beta", ["x"], new() { Id = owner })))).Id;
        var c = (await Create(Dto("find-c", p1, d => (d.Name, d.FinishedAt) = ("Gamma", new(2026, 1, 1)), CampaignObjectType.Metro))).Id;

        // Every filter also gets Code "FIND-" in upper case, which limits results to this test's
        // campaigns and relies on case-insensitive code matching.
        async Task<Guid?[]> Find(object filter)
        {
            var body = JObject.FromObject(filter);
            body["Code"] = "FIND-";
            return (await Ok<PageableReadOnlyCollection<CampaignOutputDto>>(Post, "/campaigns/find", body)).Items.Select(x => x.Id).ToArray();
        }

        // Only a and c use p1, sorted by code.
        Assert.Equal([a, c], await Find(new { PublisherId = p1, SortBy = CampaignSortOptions.Code }));
        Assert.Equal([b], await Find(new { Name = "bet" }));
        // Both tags are required: b has only "x".
        Assert.Equal([a], await Find(new { IncludeTags = new[] { "x", "y" } }));
        // Only c has no "x" tag.
        Assert.Equal([c], await Find(new { ExcludeTags = new[] { "x" } }));
        Assert.Equal([a], await Find(new { BrandIds = new[] { brand }, BrandNames = new[] { "find-brand" } }));
        Assert.Equal([b], await Find(new { OwnerIds = new[] { owner } }));
        Assert.Equal([a], await Find(new { AcceptGroupId = accept }));
        Assert.Equal([c], await Find(new { ObjectType = CampaignObjectType.Metro }));
        // Only a starts after February 2025; the others keep the default start of 1 January 2025.
        Assert.Equal([a], await Find(new { StartedAtFrom = new DateTime(2025, 2, 1) }));
        // Only c finishes in 2026; the others end on 31 December 2025.
        Assert.Equal([c], await Find(new { FinishedAtFrom = new DateTime(2026, 1, 1) }));
        // Names sorted descending: Gamma, Beta, Alpha.
        Assert.Equal([c, b, a], await Find(new { SortBy = CampaignSortOptions.Name, SortDirection = SortOptionsDirection.Desc }));
        // With no direction given, CreatedAt sorting puts c, the newest, first.
        Assert.Equal([c, b, a], await Find(new { SortBy = CampaignSortOptions.CreatedAt }));
    }

    [Fact]
    public async Task Update_changes_fields_links_groups_mechanics_and_audits()
    {
        var (p1, p2, k1, k2) = (Publisher(), Publisher(), KktList("till a"), KktList("till b"));
        var (accept1, accept2) = (await Id("/accept-groups", "update-1"), await Id("/accept-groups", "update-2"));
        var c = await Create(Dto("update-one", p1, d =>
        {
            d.FacetGroups = new(2, [Group("g1", true), Group("g2", false)]);
            (d.Tags, d.OnlyForKktLists, d.AcceptGroup) = (["old", "keep"], [new() { Id = k1 }], new() { Id = accept1 });
        }));
        // Snapshots of event and audit counts taken before the update.
        var (events, audits) = (Events().Count, app.Get<AuditEvents>().Events.Count);
        // Keeps code "g2" but changes its name, rewardability and criteria, so the update has to
        // alter an existing facet group.
        var g2 = Group("g2", true);
        (g2.Name, g2.FacetCriteria) = ("renamed", new() { CriteriaGroups = [new() { IncludeTags = ["t"] }] });

        var updated = await Ok<CampaignOutputDto>(Put, $"/campaigns/{c.Id}", Dto("update-one", null, d =>
        {
            (d.Name, d.Budget, d.Status, d.StartedAt) = ("Renamed", 2000, CampaignStatus.Active, new(2025, 2, 3, 18, 30, 0));
            (d.PublisherIds, d.FacetGroups) = (new(1, [p2]), new(2, [g2, Group("g3", false)]));
            // m1 keeps its stored id with a new goal of 20, while m2 has no id and is added.
            d.Mechanics = [Mechanics("m1", true, c.Mechanics.Single().Id, 20), Mechanics("m2", false)];
            (d.Tags, d.OnlyForKktLists, d.AcceptGroup) = (["KEEP", "fresh"], [new() { Id = k2 }], new() { Id = accept2 });
        }), "editor");

        var read = await Read(c.Id!.Value);
        Assert.Equal("Renamed", updated.Name);
        Assert.Equal(("Renamed", 2000L, CampaignStatus.Active, new DateTime(2025, 2, 3)), (read.Name, read.Budget!.Value, read.Status!.Value, read.StartedAt!.Value));
        Assert.Equal([p2], read.PublisherIds.Items);
        Assert.Equal([("g2", "renamed", true), ("g3", "group g3", false)], read.FacetGroups.Items.Select(x => (x.CampaignProductCode, x.Name, x.IsRewardable)));
        Assert.Equal(["t"], read.FacetGroups.Items[0].FacetCriteria.CriteriaGroups!.Single().IncludeTags);
        // m1 reads back as 20; the new m2 reads back as 10.46.
        Assert.Equal([("m1", 20m), ("m2", 10.46m)], read.Mechanics.Select(x => (x.Code, x.Stages.Single().Goal!.Value)).Order());
        Assert.All(read.Mechanics, x => Assert.Equal(5000L, x.Constraints.MaxAmount.Value));
        Assert.Equal([(k2, "till b")], read.OnlyForKktLists.Select(x => (x.Id, x.Name!)));
        Assert.Equal("update-2", read.AcceptGroup.Name);
        Assert.Equal(["fresh", "keep"], read.Tags.Order());

        var published = Events().Skip(events).ToList();
        // Exactly two events are published. Each carries an old value for a group that existed
        // before the update: g1 removed, g2 changed.
        Assert.Equal(2, published.Count);
        FacetGroupVersion? After(string code) =>
            published.Single(x => x.OldValue!.FacetGroupId == c.FacetGroups.Items.Single(g => g.CampaignProductCode == code).Id).NewValue;
        // g1 is left out of the update, and its event has no new value.
        Assert.Null(After("g1"));
        Assert.Equal(["t"], After("g2")!.FacetCriteria!.CriteriaGroups!.Single().IncludeTags);
        // One audit event per update, of type "campaignChanged" and attributed to the caller.
        var audit = Assert.Single(app.Get<AuditEvents>().Events.Skip(audits));
        Assert.Equal(("campaignChanged", "editor"), (audit.EventType, audit.UserName));
    }

    [Fact]
    public async Task Update_moves_group_children_and_returns_null_when_unknown()
    {
        var p = Publisher();
        var (a, b) = ((await Create(Dto("child-a", p))).Id, (await Create(Dto("child-b", p))).Id);
        var group = await Create(GroupDto("group-update", a));

        // Swapping the child from a to b.
        var updated = await Ok<CampaignOutputDto>(Put, $"/campaigns/{group.Id}", GroupDto("group-update", b));
        Assert.Equal([b!.Value], updated.GroupCampaign.ChildrenCampaignIds);
        var items = Db(db => db.CampaignGroupItems.Where(x => x.CampaignGroup.CampaignId == group.Id).ToList());
        // The row for a is retired rather than deleted, and b gets a live row.
        Assert.Equal([(b.Value, false), (a!.Value, true)], items.Select(x => (x.CampaignId, x.DeletedAt != null)).OrderBy(x => x.Item2));
        // Moving back to a, which had a retired row, makes a the only child again.
        updated = await Ok<CampaignOutputDto>(Put, $"/campaigns/{group.Id}", GroupDto("group-update", a));
        Assert.Equal([a.Value], updated.GroupCampaign.ChildrenCampaignIds);

        // Updating an unknown id still succeeds but returns a null body.
        Assert.Null(await Ok<CampaignOutputDto?>(Put, $"/campaigns/{Guid.NewGuid()}", Dto("update-none", p)));
    }

    [Fact]
    public async Task MassUpdate_sets_publishers_by_mode_counts_and_audits()
    {
        var (p1, p2, p3) = (Publisher(), Publisher(), Publisher());
        var a = (await Create(Dto("mass-a", p1, d => d.PublisherIds = new(2, [p1, p2])))).Id;
        var b = (await Create(Dto("mass-b", p1))).Id;
        var audits = app.Get<AuditEvents>().Events.Count;
        async Task<Guid[]> Publishers(Guid? id) => (await Read(id!.Value)).PublisherIds.Items.Order().ToArray();

        // One of the three ids is unknown: TotalCount is 3, AffectedCount is 2. With no mode
        // given, the list replaces both campaigns' publishers.
        var counts = await Mass(new() { PublisherIds = [p2, p3] }, a, b, Guid.NewGuid());
        Assert.Equal((3u, 2u), (counts.TotalCount, counts.AffectedCount));
        Assert.Equal(new[] { p2, p3 }.Order(), await Publishers(a));
        Assert.Equal(new[] { p2, p3 }.Order(), await Publishers(b));
        await Mass(new() { PublisherIds = [p1, p2] }, a); // p1's only link was retired above
        Assert.Equal(new[] { p1, p2 }.Order(), await Publishers(a));

        await Mass(new() { PublisherIds = [p1], PublishersUpdateMode = CampaignPublishersUpdateMode.Remove }, a);
        Assert.Equal([p2], await Publishers(a));
        await Mass(new() { PublisherIds = [p1, p3], PublishersUpdateMode = CampaignPublishersUpdateMode.Add }, a);
        Assert.Equal(new[] { p1, p2, p3 }.Order(), await Publishers(a));
        // Retired links stay in the table, so this counts live and retired rows for a together.
        Assert.Equal(4, Db(db => db.PublisherCampaigns.Count(x => x.CampaignId == a)));

        // Removing a publisher that a never had affects no campaign.
        counts = await Mass(new() { PublisherIds = [Guid.NewGuid()], PublishersUpdateMode = CampaignPublishersUpdateMode.Remove }, a);
        Assert.Equal((1u, 0u), (counts.TotalCount, counts.AffectedCount));
        // The five mass calls leave exactly five audit events, all attributed to mass-user.
        Assert.Equal(Enumerable.Repeat("mass-user", 5), app.Get<AuditEvents>().Events.Skip(audits).Select(x => x.UserName));
    }

    [Fact]
    public async Task Update_of_many_counts_found_and_distinct_ids()
    {
        var a = (await Create(Dto("many-a", Publisher()))).Id;
        // The same id twice plus an unknown one gives a TotalCount of 2 distinct ids and an
        // AffectedCount of 1 found campaign.
        var counts = await Ok<TotalAndAffectedCountDto>(Patch, $"/campaigns?ids={a}&ids={a}&ids={Guid.NewGuid()}", new CampaignMassUpdateRequest { Budget = 77 });
        Assert.Equal((1u, 2u), (counts.AffectedCount, counts.TotalCount));
        Assert.Equal(77, (await Read(a!.Value)).Budget);
    }

    [Fact]
    public async Task MassUpdate_sets_fields_inns_and_retailer_groups()
    {
        var c = (await Create(Dto("mass-fields", Publisher(), d => d.OnlyForInns = ["1", "2"]))).Id;
        var owner = await Id("/owners", "mass-owner");
        var brand = Db(db => db.Brands.Add(new() { Id = Guid.NewGuid(), Name = "mass-brand" }).Entity.Id);
        var (g1, g2) = (Guid.NewGuid(), Guid.NewGuid());
        app.Get<RetailersGroupsData>().Groups.AddRange([new() { Id = g1, Retailers = [new() { Id = Guid.NewGuid() }] }, new() { Id = g2 }]);

        var counts = await Mass(new()
        {
            StartedAt = new(2025, 5, 5, 15, 30, 0), FinishedAt = new(2025, 6, 6, 10, 0, 0), Status = CampaignStatus.Active, Budget = 777,
            Owner = new() { Id = owner }, Brand = new() { Id = brand }, TaxationTypes = [(CampaignTaxationType)1],
            IncludeRetailersGroupsIds = [g1], ExcludeRetailersGroupsIds = [g2]
        }, c);
        Assert.Equal((1u, 1u), (counts.TotalCount, counts.AffectedCount));
        var read = await Read(c!.Value);
        // The times given above are dropped, leaving only the dates.
        Assert.Equal((new DateTime(2025, 5, 5), new DateTime(2025, 6, 6), CampaignStatus.Active, 777L),
            (read.StartedAt!.Value, read.FinishedAt!.Value, read.Status!.Value, read.Budget!.Value));
        Assert.Equal(("mass-owner", "mass-brand"), (read.Owner.Name, read.Brand.Name));
        Assert.Equal([(CampaignTaxationType)1], read.TaxationTypes);
        Assert.Equal([g1, g2], read.IncludeRetailersGroupsIds.Concat(read.ExcludeRetailersGroupsIds));

        // Applies the request and reads back both lists. OnlyForInns is sorted before joining,
        // while ExceptForInns is joined as stored.
        async Task<(string?, string?)> Inns(CampaignMassUpdateRequest request)
        {
            await Mass(request, c);
            var dto = await Read(c.Value);
            return (dto.OnlyForInns is { } only ? string.Join(",", only.Order()) : null, dto.ExceptForInns is { } except ? string.Join(",", except) : null);
        }
        // Add unions "2,3" with the stored "1,2", giving "1,2,3".
        Assert.Equal(("1,2,3", null), await Inns(new() { OnlyForInns = ["2", "3"], InnsMode = InnsUpdateMode.Add }));
        // Remove takes "1" out, leaving "2,3".
        Assert.Equal(("2,3", null), await Inns(new() { OnlyForInns = ["1"], InnsMode = InnsUpdateMode.Remove }));
        // Replace with only ExceptForInns clears OnlyForInns to null.
        Assert.Equal((null, "9"), await Inns(new() { ExceptForInns = ["9"], InnsMode = InnsUpdateMode.Replace }));
        // A mode with neither list is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Send(Patch, $"/campaigns/mass?ids={c}", new { InnsMode = InnsUpdateMode.Add })).StatusCode);
    }

    [Fact]
    public async Task Delete_soft_deletes_campaign_group_items_and_additional_groups()
    {
        var p = Publisher();
        var child = (await Create(Dto("delete-child", p))).Id;
        var group = (await Create(GroupDto("delete-group", child))).Id;
        var additional = (await Create(AdditionalDto("delete-additional", p))).Id;
        // Deletes the group campaign and the additional campaign; the child is not deleted.
        foreach (var id in new[] { group, additional })
            Assert.Equal(HttpStatusCode.OK, (await app.Send(HttpMethod.Delete, $"/campaigns/{id}")).StatusCode);

        // Both campaigns, the group row, the child's group item and every additional group carry
        // DeletedAt.
        Assert.Equal([true, true, true, true], Db(db => new[]
        {
            db.Campaigns.Count(x => (x.Id == group || x.Id == additional) && x.DeletedAt != null) == 2,
            db.CampaignGroups.Single(x => x.CampaignId == group).DeletedAt != null,
            db.CampaignGroupItems.Single(x => x.CampaignId == child).DeletedAt != null,
            db.CampaignAdditionalGroups.Where(x => x.CampaignId == additional).All(x => x.DeletedAt != null)
        }));
        // Reading a deleted campaign by id returns success with a null body.
        Assert.Null(await Ok<CampaignOutputDto?>(Get, $"/campaigns/{group}"));
        // Exists by id is false for the deleted group but true by code, and the child still
        // exists.
        Assert.Equal(new[] { false, true, true }, new[] { await Ok<bool>(Get, $"/campaigns/{group}/exists"),
            await Ok<bool>(Get, "/campaigns/by-code/delete-group/exists"), await Ok<bool>(Get, $"/campaigns/{child}/exists") });
    }

    [Fact]
    public async Task Query_filters_by_retailer_groups()
    {
        var (p, g1, g2) = (Publisher(), Guid.NewGuid(), Guid.NewGuid());
        // a includes g1 and b excludes g2. query-c includes an unrelated group and must not match.
        var a = (await Create(Dto("query-a", p, d => d.IncludeRetailersGroupsIds = [g1]))).Id;
        var b = (await Create(Dto("query-b", p, d => d.ExcludeRetailersGroupsIds = [g2]))).Id;
        await Create(Dto("query-c", p, d => d.IncludeRetailersGroupsIds = [Guid.NewGuid()]));

        var page = await Ok<JObject>(Post, "/campaigns/query", new { RetailersGroupsIds = new[] { g1, g2 }, SortDirection = SortDirectionType.Asc });
        // A campaign matches when one of the given groups appears in either its include or its
        // exclude list.
        Assert.Equal(2, (int)page["TotalCount"]!);
        Assert.Equal([a, b], page["Items"]!.Select(x => (Guid?)x["Id"]));
        // An empty group list matches nothing.
        Assert.Equal(0, (int)(await Ok<JObject>(Post, "/campaigns/query", new { RetailersGroupsIds = Array.Empty<Guid>() }))["TotalCount"]!);
    }

    [Fact]
    public async Task Suggestions_filter_by_code_date_and_publisher()
    {
        var (p1, p2) = (Publisher(), Publisher());
        // Sugg-a runs January to February 2024, while sugg-b keeps the default 2025 dates.
        var a = (await Create(Dto("sugg-a", p1, d => (d.StartedAt, d.FinishedAt) = (new(2024, 1, 1), new(2024, 2, 1))))).Id;
        var b = (await Create(Dto("sugg-b", p2))).Id;

        async Task<Guid?[]> Suggest(object query) =>
            (await Ok<JObject>(Post, "/campaigns/suggestions", query))["Items"]!.Select(x => (Guid?)x["Id"]).ToArray();
        // The upper-case prefix still matches, and the later-created b comes first.
        Assert.Equal([b, a], await Suggest(new { CodeStartsWith = "SUGG-" }));
        Assert.Equal([a], await Suggest(new { Codes = new[] { "sugg-a" } }));
        // Only b runs on 1 June 2025.
        Assert.Equal([b], await Suggest(new { CodeStartsWith = "sugg", ActualOn = new DateTime(2025, 6, 1) }));
        Assert.Equal([a], await Suggest(new { CodeStartsWith = "sugg", PublisherId = p1, SortDirection = SortDirectionType.Ascending }));
        // IsProcessable true returns neither campaign.
        Assert.Empty(await Suggest(new { CodeStartsWith = "sugg", IsProcessable = true }));
    }

    [Fact]
    public async Task ValidateRetailersGroups_rejects_groups_sharing_a_retailer()
    {
        var (r2, g1, g2, g3) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Groups g1 and g2 share the retailer r2, while g3 has its own retailer.
        app.Get<RetailersGroupsData>().Groups.AddRange([new() { Id = g1, Retailers = [new() { Id = Guid.NewGuid() }, new() { Id = r2 }] },
            new() { Id = g2, Retailers = [new() { Id = r2 }] }, new() { Id = g3, Retailers = [new() { Id = Guid.NewGuid() }] }]);

        async Task<HttpStatusCode> Validate(Guid include, Guid exclude) => (await app.Send(Post, "/campaigns/validate-retailers-groups",
            new { IncludeRetailersGroupsIds = new[] { include }, ExcludeRetailersGroupsIds = new[] { exclude } })).StatusCode;
        // No retailer is shared, so the pair is accepted.
        Assert.Equal(HttpStatusCode.OK, await Validate(g1, g3));
        // The shared retailer r2 makes this pair fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Validate(g1, g2));
        // An id missing from the store is also rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Validate(g1, Guid.NewGuid()));
    }
}
