/*
 * Tests the geo campaign routes under /campaigns/geo against the CampaignApp fixture. Input builds
 * a campaign whose first mechanic carries a polygon and retailer filters, while the last mechanic
 * is marked as the default. Box supplies the polygon. The tests check stored geohash cells with
 * HashGroup, which reads the live CampaignsHashGroup row. They test those cells with Covers, which
 * geohashes a point locally with Hash. Other results are read back through the geometry, mechanics
 * and list routes, and Ok fails with the status and body text whenever a call isn't a success.
 */
using System.Net;
using Campaign.Management.Campaigns;
using Campaign.Management.Campaigns.Dto;
using Campaign.Management.Retailers;
using Campaign.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Campaign.Management.Tests;

/// <summary>
/// Geo campaigns (CampaignManager.GeoFilters.cs) through the /campaigns/geo routes.
/// </summary>
public class GeoCampaignTests(CampaignApp app) : IClassFixture<CampaignApp>
{
    /// <summary>
    /// One static publisher shared by every campaign in the class, so reads can compare against it.
    /// </summary>
    private static readonly Guid PublisherId = Guid.NewGuid();

    // A 0.2° x 0.1° box with its south-west corner at (lon, lat).
    private static JObject Box(double lon, double lat) => JObject.FromObject(new
    {
        type = "FeatureCollection",
        features = new[] { new { type = "Feature", properties = new { }, geometry = new { type = "Polygon",
            coordinates = new[] { new[] { new[] { lon, lat }, new[] { lon + 0.2, lat }, new[] { lon + 0.2, lat + 0.1 },
                new[] { lon, lat + 0.1 }, new[] { lon, lat } } } } } }
    });

    /// <summary>
    /// Every campaign starts on 2030-01-01 with a payment limit of 500 and a discount total of 900.
    /// With mechanics "m1", "m2", m2 is the default and only m1 gets the geometry filter plus
    /// Include, Exclude and NetworkInclude retailer lists.
    /// </summary>
    private static object Input(string code, string name, JObject box, params string[] mechanics) => new
    {
        Code = code, Name = name, StartedAt = "2030-01-01T00:00:00", FinishedAt = "2030-02-01T00:00:00",
        PublisherIds = new { Items = new[] { PublisherId } }, LoyaltyPaymentLimit = 500, MaxDiscountTotal = 900,
        Mechanics = mechanics.Select((m, i) => new { Code = m, Name = m, IsDefault = i == mechanics.Length - 1,
            Type = "Accumulative", MechanicsType = "Infinity", Stages = new[] { new { Goal = 100, Reward = 10 } } }),
        MechanicsFilters = new[] { new { MechanicCode = mechanics[0], FilterGeometry = box, FilterRetailers = new[]
        {
            new { FilterType = RetailersFilterTypeDto.Include, ListContent = new[] { "r1", "r2" } },
            new { FilterType = RetailersFilterTypeDto.Exclude, ListContent = new[] { "r3" } },
            new { FilterType = RetailersFilterTypeDto.NetworkInclude, ListContent = new[] { "n" } },
        } } }
    };

    /// <summary>
    /// The response is read as text first, so a failed assertion can show the body. The text is
    /// then parsed with the app's own JsonSerializerSettings.
    /// </summary>
    private async Task<T> Ok<T>(HttpMethod method, string url, object? body = null)
    {
        var response = await app.Send(method, url, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        return JsonConvert.DeserializeObject<T>(text, JsonSetting.JsonSerializerSettings)!;
    }

    /// <summary>
    /// Expects exactly one non-deleted hash group per campaign. SingleAsync throws if an update
    /// left an old group live.
    /// </summary>
    private async Task<CampaignsHashGroup> HashGroup(Guid campaignId)
    {
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<CampaignDbContext>().CampaignsHashGroups
            .SingleAsync(h => h.CampaignId == campaignId && h.DeletedAt == null);
    }

    /// <summary>
    /// Standard geohash encoding. Bits alternate longitude then latitude, each halving its range.
    /// Every 5 bits give one base-32 character, so 30 bits make 6 characters. Worked example for
    /// (37.6, 55.75): the bits come out 1, 1, 0, 1, 0 (lon ≥ 0, lat ≥ 0, lon &lt; 90, lat ≥ 45, lon
    /// &lt; 45), which is 26, and 26 picks 'u'.
    /// </summary>
    private static string Hash(double lon, double lat)
    {
        double[] x = [-180, 180], y = [-90, 90];
        var (hash, bits) = ("", 0);
        for (var i = 1; i <= 30; i++)
        {
            var (range, v) = i % 2 == 1 ? (x, lon) : (y, lat);
            var mid = (range[0] + range[1]) / 2;
            bits = bits * 2 + (v >= mid ? 1 : 0);
            // The point's half becomes the new range. If the value is at or above mid, mid becomes
            // the lower bound; otherwise it becomes the upper bound.
            range[v >= mid ? 0 : 1] = mid;
            // After each fifth bit the value is turned into a character and the accumulator is
            // reset.
            if (i % 5 == 0) (hash, bits) = (hash + "0123456789bcdefghjkmnpqrstuvwxyz"[bits], 0);
        }
        return hash;
    }

    /// <summary>
    /// A stored cell covers a point when the point's 6-character hash starts with it, so a coarser
    /// cell covers every point inside it. A stored value longer than six characters can never
    /// match.
    /// </summary>
    private static bool Covers(CampaignsHashGroup g, double lon, double lat) => g.HashValues.Any(Hash(lon, lat).StartsWith);

    [Fact]
    public async Task AddCampaign_StoresFiltersAndCells_GeometryReadsThemBackDefaultFirst()
    {
        var added = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-add", "Add", Box(37.5, 55.7), "m1", "m2"));
        Assert.Equal(("geo-add", "m1,m2"), (added.Code, string.Join(",", added.Mechanics.Select(m => m.Code).Order())));

        // (37.6, 55.75) lies inside the box at (37.5, 55.7). (30.3, 59.9) lies far outside it and
        // must fall in no stored cell.
        var cells = await HashGroup(added.Id!.Value);
        Assert.True(Covers(cells, 37.6, 55.75));
        Assert.False(Covers(cells, 30.3, 59.9));

        var geo = await Ok<GeometryCampaignOutputDto>(HttpMethod.Get, $"/campaigns/geo/{added.Id}/geometry");
        Assert.Equal((PublisherId, 500L, 900L, new DateTime(2030, 1, 1)),
            (geo.PublisherId!.Value, geo.LoyaltyPaymentLimit!.Value, geo.MaxDiscountTotal!.Value, geo.StartDateTime));
        // The geometry read lists the default mechanic m2 first, though m1 was sent first. That
        // default mechanic has no geometry.
        Assert.Equal([("m2", "Infinity"), ("m1", "Infinity")], geo.Mechanics.Select(m => (m.Code, m.MechanicsTypeCode)));
        Assert.Null(geo.Mechanics[0].FilterGeometry);
        var filtered = geo.Mechanics[1];
        // The box is 0.2 × 0.1 degrees, so its planar area in coordinate units is 0.02, checked to
        // six decimal places.
        Assert.Equal(0.02, Assert.Single(filtered.FilterGeometry!).Geometry.Area, 6);
        Assert.Equal([RetailersFilterTypeDto.Include, RetailersFilterTypeDto.NetworkInclude],
            filtered.FilterRetailers.Select(r => r.FilterType).Order());
        // Of the three retailer filters sent, only Include and NetworkInclude come back. The
        // zero-valued type is the one holding "r1" and "r2".
        Assert.Equal(["r1", "r2"], filtered.FilterRetailers.Single(r => r.FilterType == 0).ListContent);
    }

    [Fact]
    public async Task UpdateCampaign_ReplacesFieldsMechanicsAndCells()
    {
        var added = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-upd", "Old", Box(37.5, 55.7), "m1", "m2"));
        var mechanicId = added.Mechanics.Single(m => m.Code == "m1").Id;

        var updated = await Ok<CampaignOutputDto>(HttpMethod.Put, $"/campaigns/geo/{added.Id}", Input("geo-upd", "New", Box(30.2, 59.9), "m1"));
        Assert.Equal("New", updated.Name);
        // An update that names m1 again keeps that mechanic's id, while m2 is dropped from the
        // campaign.
        Assert.Equal(mechanicId, Assert.Single(updated.Mechanics).Id);

        // The cells are rebuilt for the new box at (30.2, 59.9), so the old area around (37.6,
        // 55.75) is no longer covered.
        var cells = await HashGroup(added.Id!.Value);
        Assert.True(Covers(cells, 30.3, 59.95));
        Assert.False(Covers(cells, 37.6, 55.75));
        var geo = await Ok<GeometryCampaignOutputDto>(HttpMethod.Get, $"/campaigns/geo/{added.Id}/geometry");
        // After the update the single mechanic still has one zero-typed retailer filter, and it
        // holds the two entries r1 and r2.
        Assert.Equal(2, Assert.Single(Assert.Single(geo.Mechanics).FilterRetailers.Where(r => r.FilterType == 0)).ListContent.Length);
    }

    [Fact]
    public async Task UpsertPatchCampaigns_ChangesOnlyTheGivenParts()
    {
        var added = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-patch", "P", Box(37.5, 55.7), "m1"));
        var id = added.Id!.Value;
        var group = await HashGroup(id);
        // One patch item touches four parts: excluded campaign codes, segment limits on m1, the
        // retailer filters of m1, and the values of the existing hash group (looked up by its id).
        await Ok<object>(HttpMethod.Patch, "/campaigns/geo", new[] { new
        {
            Id = id, ExcludedCampaignCodes = new[] { "other" },
            CampaignMechanicsUpdates = new[] { new { Code = "m1", DistributionSegmentLimitsUpsert = new Dictionary<string, long> { ["a"] = 5 } } },
            CampaignMechanicsGeoFiltersUpdates = new[] { new { added.Mechanics.Single().Id, FilterMechanicsRetailersUpsert = new[]
                { new { RetailersFilterType = RetailersFilterType.TaxpayerInclude, ListContent = new[] { "7700" } } } } },
            CampaignHashGroupUpdates = new[] { new { group.Id, HashValues = new[] { "ucfv" }, NonFixedSizeHashValuesCount = 1 } }
        } });

        // The excluded codes and segment limits are checked in the database because the reads used
        // here don't return them.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<CampaignDbContext>();
            Assert.Equal(["other"], (await db.Campaigns.SingleAsync(c => c.Id == id)).ExcludedCampaignCodes!);
            Assert.Equal(5, (await db.CampaignMechanics.SingleAsync(m => m.CampaignId == id)).DistributionSegmentLimits!["a"]);
        }
        Assert.Equal(["ucfv"], (await HashGroup(id)).HashValues);
        var geo = await Ok<GeometryCampaignOutputDto>(HttpMethod.Get, $"/campaigns/geo/{id}/geometry");
        var retailer = Assert.Single(geo.Mechanics.Single().FilterRetailers);
        Assert.Equal((RetailersFilterTypeDto.TaxpayerInclude, "7700"), (retailer.FilterType, retailer.ListContent.Single()));
        // The retailer upsert replaced the filter list with the single TaxpayerInclude entry, yet
        // the mechanic's geometry is still there, since the patch didn't name it.
        Assert.NotNull(geo.Mechanics.Single().FilterGeometry);

        // An item with an unknown id makes the whole PATCH answer 404.
        var missing = await app.Send(HttpMethod.Patch, "/campaigns/geo", new[] { new { Id = Guid.NewGuid() } });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task SetStateById_GetById_GetMechanicsById_ReadStoredCampaign_UnknownIdIs404()
    {
        var added = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-state", "S", Box(37.5, 55.7), "m1"));
        Assert.Equal(CampaignStatus.Draft, added.Status);

        var set = await Ok<CampaignOutputDto>(HttpMethod.Put, $"/campaigns/geo/{added.Id}/state/Active");
        Assert.Equal(CampaignStatus.Active, set.Status);
        var full = await Ok<CampaignOutputDto>(HttpMethod.Get, $"/campaigns/geo/{added.Id}");
        Assert.Equal((CampaignStatus.Active, "S", PublisherId), (full.Status, full.Name, full.PublisherIds.Items.Single()));
        var head = await Ok<CampaignOutputDto>(HttpMethod.Get, $"/campaigns/geo/{added.Id}/mechanics");
        Assert.Equal(("m1", CampaignStatus.Active), (head.Mechanics.Single().Code, head.Status));
        // The mechanics route returns a trimmed campaign in which IncludeRetailerIds is null. The
        // full read fills it.
        Assert.True(head.IncludeRetailerIds == null && full.IncludeRetailerIds != null);

        // Unlike the v2 delete, an unknown id on the geo read answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Send(HttpMethod.Get, $"/campaigns/geo/{Guid.NewGuid()}")).StatusCode);
    }

    /// <summary>
    /// The list route is shared with campaigns from other tests, so it is checked only with
    /// Contains.
    /// </summary>
    [Fact]
    public async Task GetCampaigns_GetCampaignByCode_GetCampaignsIdCodes_ListStoredCampaigns()
    {
        var first = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-list-1", "L1", Box(37.5, 55.7), "a", "b"));
        var second = await Ok<CampaignOutputDto>(HttpMethod.Post, "/campaigns/geo", Input("geo-list-2", "L2", Box(37.5, 55.7), "c"));

        var all = await Ok<JArray>(HttpMethod.Get, "/campaigns/geo");
        Assert.Contains(all, c => (string?)c["Code"] == "geo-list-1");
        Assert.Contains(all, c => (string?)c["Code"] == "geo-list-2");

        var byCode = await Ok<JObject>(HttpMethod.Get, "/campaigns/geo/by-code/geo-list-2");
        Assert.Equal((second.Id, "L2"), ((Guid?)byCode["Id"], (string?)byCode["Name"]));

        // Both ids are sent but only the first campaign's code, and only the campaign matching
        // both comes back, carrying the same mechanic ids and codes that the create returned.
        var idCodes = await Ok<CampaignIdCodesOutputDto[]>(HttpMethod.Post, "/campaigns/geo/ids-codes",
            new { Ids = new[] { first.Id, second.Id }, Codes = new[] { "geo-list-1" } });
        var only = Assert.Single(idCodes);
        Assert.Equal((first.Id, "geo-list-1"), (only.Id, only.Code));
        Assert.Equal(first.Mechanics.Select(m => (m.Id, m.Code)).Order(), only.Mechanics!.Select(m => ((Guid?)m.Id, m.Code)).Order());
    }
}
