// The start: joins the service's classes, the stand-ins (stubs/) and PostgreSQL, and maps one HTTP route per public
// member of the managers and per MediatR request. JSON in and out goes through Newtonsoft.Json.
using Campaign.Management;
using Campaign.Management.AcceptGroups;
using Campaign.Management.CampaignTags;
using Campaign.Management.Campaigns;
using Campaign.Management.Campaigns.Calculations;
using Campaign.Management.Campaigns.CustomerTracks.Deletion;
using Campaign.Management.Campaigns.CustomerTracks.Retrieval;
using Campaign.Management.Campaigns.Dto;
using Campaign.Management.Campaigns.GeoFilters;
using Campaign.Management.Campaigns.Validation;
using Campaign.Management.Contracts.AcceptGroups;
using Campaign.Management.Currency;
using Campaign.Management.GoogleCloudStorage;
using Campaign.Management.Owners;
using Campaign.Management.Tracks;
using Campaign.Management.UserIdentity;
using Campaign.Storage;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Stubs;
using TrackModels = Campaign.Management.Tracks.Models;
using SuggestionsHandler = Campaign.Management.Campaigns.GetSuggestionsPage.QueryHandler;
using SuggestionsQuery = Campaign.Management.Campaigns.GetSuggestionsPage.Query;
using CampaignsQuery = Campaign.Management.Contracts.Campaigns.GetPage.Query;
using ValidateRetailersGroups = Campaign.Management.Campaigns.ValidateRetailersGroups;
using TrackCommands = Campaign.Management.Tracks;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
// The DbContext is scoped: each request gets its own instance, and every manager resolved in that
// request shares it.
services.AddDbContext<CampaignDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("Campaign")));
// Registers services from the Stubs assembly, using the app configuration.
services.AddStubs(builder.Configuration);
// MediatR scans both the service assembly and the Stubs assembly for handlers. A request type
// posted through Send must have its handler in one of them, or the call fails at request time.
services.AddMediatR(typeof(AssemblyMarker).Assembly, typeof(StubsServiceCollectionExtensions).Assembly);
// Validators are scoped and looked up by their IValidator<T> type. A second registration for the
// same T would win wherever a single validator is resolved.
services.AddScoped<IValidator<CampaignDto>, CampaignDtoValidator>();
services.AddScoped<IValidator<CampaignOutputDto>, CampaignOutputDtoValidator>();
services.AddScoped<IValidator<CampaignDtoFacetGroup>, CampaignDtoFacetGroupValidator>();
services.AddScoped<IValidator<CreateOrUpdateCampaignOwnerRequest>, CreateCampaignOwnerRequestValidator>();
services.AddScoped<IValidator<CreateAcceptGroupRequest>, CreateAcceptGroupRequestValidator>();
// Scoped, so the instance the user-name middleware writes to is the same one that endpoints
// receive later in that request.
services.AddScoped<IUserScope, UserAmbientScope>();
// Concrete types are registered as themselves, so endpoint parameters of these types are resolved
// from DI per request.
foreach (var type in new[] { typeof(CampaignManager), typeof(AcceptGroupManager), typeof(CampaignOwnersManager),
             typeof(CampaignTagsRetriever), typeof(CurrencyRetriever), typeof(SqlTracksManager), typeof(CustomerTracksRetriever),
             typeof(CustomerTracksDeleter), typeof(SuggestionsHandler), typeof(CampaignKktListNameEnricher), typeof(CampaignEntityAudit) })
    services.AddScoped(type);
services.AddScoped<ICampaignRepository, CampaignRepository>();
services.AddScoped<ICampaignMechanicsCalculator, CampaignMechanicsCalculator>();
services.AddScoped<ICampaignGeoFiltersCalculator, CampaignGeoFiltersCalculator>();
services.AddScoped<ICampaignSaver, CampaignSaver>();
// Google Cloud Storage: a local folder when "GoogleStorage:Folder" is set, else the real service with the configured credentials.
services.Configure<GoogleContentManagerClientOptions>(builder.Configuration.GetSection("GoogleStorage"));
// Built once, at first resolution. ActivatorUtilities fills the constructor parameters of either
// type from the container, so a changed setting takes effect only after a restart.
services.AddSingleton<IGoogleStorage>(provider => provider.GetRequiredService<IConfiguration>()["GoogleStorage:Folder"] is null
    ? ActivatorUtilities.CreateInstance<GoogleStorage>(provider) : ActivatorUtilities.CreateInstance<FolderGoogleStorage>(provider));

var app = builder.Build();
// A scope is needed because the DbContext is scoped. EnsureCreated builds the schema from the
// model only when the database does not exist yet; an existing database is left as it is, with no
// migrations applied.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<CampaignDbContext>().Database.EnsureCreated();

// Registered first, so it wraps every later middleware and endpoint. NotFoundException becomes
// 404, FluentValidation's ValidationException and BusinessValidationException become 400, and any
// other exception passes on unchanged.
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (NotFoundException e) { await Program.Write(context, 404, new { e.Message }); }
    catch (Exception e) when (e is ValidationException or BusinessValidationException)
    {
        // Only FluentValidation exceptions carry field errors. For BusinessValidationException,
        // errors is null, so the body holds the message with Errors set to null.
        var errors = (e as ValidationException)?.Errors.Select(f => new { f.PropertyName, f.ErrorMessage, f.ErrorCode });
        await Program.Write(context, 400, new { e.Message, Errors = errors });
    }
});
// Sign-in stand-in: the user name comes from a request header.
app.Use((context, next) =>
{
    // Without the header, FirstOrDefault yields null and the request goes on with no user name;
    // this middleware never rejects a request.
    context.RequestServices.GetRequiredService<IUserScope>().UserName = context.Request.Headers["X-User-Name"].FirstOrDefault();
    return next(context);
});

// Every endpoint in this group returns through this filter. An IResult passes as is, and an
// IAsyncEnumerable of reference-type items is read fully into a list first. Any other value, null
// included, is written with the Newtonsoft serializer as a 200 JSON body. IAsyncEnumerable<T> is
// covariant, so a stream of a value type skips the second arm and falls to the last one.
var api = app.MapGroup("").AddEndpointFilter(async (context, next) => await next(context) switch
{
    IResult result => result,
    IAsyncEnumerable<object> items => Program.Json(await items.ToListAsync()),
    var value => Program.Json(value),
});

// CampaignManager (.cs, .Create, .FindMany, .MassUpdate, .Update)
api.MapPost("/campaigns", (CampaignManager m, Body<CampaignDto> b) => m.Create(b.Value));
// The {id:guid} constraint matches only GUID text, so a request such as GET /campaigns/all never
// reaches this route.
api.MapGet("/campaigns/{id:guid}", (CampaignManager m, Guid id) => m.Get(id));
api.MapPut("/campaigns/{id:guid}", (CampaignManager m, Guid id, Body<CampaignDto> b) => m.Update(id, b.Value));
api.MapDelete("/campaigns/{id:guid}", (CampaignManager m, Guid id) => m.Delete(id));
// ids come from repeated query keys, so ?ids={first}&ids={second} binds two ids. This route calls
// Update, while /campaigns/mass calls MassUpdateAsync with the same inputs.
api.MapPatch("/campaigns", (CampaignManager m, [FromQuery] Guid[] ids, Body<CampaignMassUpdateRequest> b) => m.Update(ids, b.Value));
api.MapPatch("/campaigns/mass", (CampaignManager m, [FromQuery] Guid[] ids, Body<CampaignMassUpdateRequest> b) => m.MassUpdateAsync(ids, b.Value));
// The page request is a JSON body, so page queries use POST; /campaigns/find takes the same body
// but calls FindManyAsync.
api.MapPost("/campaigns/page", (CampaignManager m, Body<GetCampaignsPageRequest> b, CancellationToken ct) => m.GetPage(b.Value, ct));
api.MapPost("/campaigns/find", (CampaignManager m, Body<GetCampaignsPageRequest> b, CancellationToken ct) => m.FindManyAsync(b.Value, ct));
// pageSize is a required query value. lastId is optional: when given, it becomes a
// CampaignsCursor, and when absent, GetAll receives null.
api.MapGet("/campaigns/all", (CampaignManager m, int pageSize, Guid? lastId) => m.GetAll(pageSize, lastId is { } l ? new CampaignsCursor(l) : null));
api.MapGet("/campaigns/{id:guid}/exists", (CampaignManager m, Guid id) => m.CheckExists(id));
api.MapGet("/campaigns/{id:guid}/facet-groups/{facetGroupId:guid}/count", (CampaignManager m, Guid id, Guid facetGroupId) => m.CountFacets(id, facetGroupId));
api.MapGet("/campaigns/{id:guid}/ids-codes", (CampaignManager m, Guid id, CancellationToken ct) => m.GetIdsAndCodesById(id, ct));
api.MapPost("/campaigns/ids-codes", (CampaignManager m, Body<GetIdsAndCodesRequest> b, CancellationToken ct) => m.EnumerateIdsAndCodes(b.Value, ct));
api.MapGet("/campaigns/by-code/{code}", (CampaignManager m, string code) => m.GetByCode(code));
api.MapGet("/campaigns/by-code/{code}/exists", (CampaignManager m, string code) => m.CheckExistsByCode(code));
api.MapGet("/campaigns/by-code/{code}/ids-codes", (CampaignManager m, string code, CancellationToken ct) => m.GetIdsAndCodesByCode(code, ct));
// CampaignManager.V2 (Start/Finish, Priority, KKT lists, V2 view)
api.MapPost("/campaigns/v2", (CampaignManager m, Body<CampaignDto> b, CancellationToken ct) => m.CreateCampaignAsync(b.Value, ct));
// kktListId is optional, and showCombinedCampaigns defaults to false when the query omits it.
api.MapGet("/campaigns/v2", (CampaignManager m, Guid? kktListId, CancellationToken ct, bool showCombinedCampaigns = false) => m.GetCampaignList(kktListId, showCombinedCampaigns, ct));
api.MapPatch("/campaigns/v2", (CampaignManager m, [FromQuery] Guid[] ids, Body<CampaignMassUpdateRequest> b, CancellationToken ct) => m.MassUpdateCampaignAsync(ids, b.Value, ct));
api.MapGet("/campaigns/v2/{id:guid}", (CampaignManager m, Guid id, CancellationToken ct, bool showCombinedCampaigns = false) => m.GetCampaignV2Async(id, showCombinedCampaigns, ct));
// Same route shape as the V2 read, but returns the result of GetCampaignAsync.
api.MapGet("/campaigns/v2/{id:guid}/output", (CampaignManager m, Guid id, CancellationToken ct, bool showCombinedCampaigns = false) => m.GetCampaignAsync(id, showCombinedCampaigns, ct));
api.MapGet("/campaigns/v2/{id:guid}/interval", (CampaignManager m, Guid id, CancellationToken ct) => m.GetCampaignIntervalWithParticipantCountAsync(id, ct));
api.MapPut("/campaigns/v2/{id:guid}", (CampaignManager m, Guid id, Body<CampaignDto> b, CancellationToken ct) => m.EditCampaignAsync(id, b.Value, ct));
api.MapDelete("/campaigns/v2/{id:guid}", (CampaignManager m, Guid id, CancellationToken ct) => m.DeleteCampaignAsync(id, ct));
// CampaignManager.GeoFilters (geo and retailer filters, hash groups)
api.MapPost("/campaigns/geo", (CampaignManager m, Body<CampaignInputDto> b, CancellationToken ct) => m.AddCampaign(b.Value, ct));
api.MapGet("/campaigns/geo", (CampaignManager m) => m.GetCampaigns());
api.MapPatch("/campaigns/geo", (CampaignManager m, Body<CampaignPatchInputDto[]> b, CancellationToken ct) => m.UpsertPatchCampaigns(b.Value, ct));
api.MapPost("/campaigns/geo/ids-codes", (CampaignManager m, Body<GetIdsAndCodesRequest> b, CancellationToken ct) => m.GetCampaignsIdCodes(b.Value, ct));
api.MapGet("/campaigns/geo/{id:guid}", (CampaignManager m, Guid id, CancellationToken ct) => m.GetById(id, ct));
api.MapPut("/campaigns/geo/{id:guid}", (CampaignManager m, Guid id, Body<CampaignInputDto> b, CancellationToken ct) => m.UpdateCampaign(id, b.Value, ct));
api.MapGet("/campaigns/geo/{id:guid}/mechanics", (CampaignManager m, Guid id, CancellationToken ct) => m.GetMechanicsById(id, ct));
api.MapGet("/campaigns/geo/{id:guid}/geometry", (CampaignManager m, Guid id, CancellationToken ct) => m.GetMechanicsWithGeometryById(id, ct));
// state binds from the route text to CampaignStatus; text that does not parse as that enum fails
// binding before SetStateById runs.
api.MapPut("/campaigns/geo/{id:guid}/state/{state}", (CampaignManager m, Guid id, CampaignStatus state, CancellationToken ct) => m.SetStateById(id, state, ct));
api.MapGet("/campaigns/geo/by-code/{code}", (CampaignManager m, string code, CancellationToken ct) => m.GetCampaignByCode(code, ct));
// Calls the suggestions handler directly, as a scoped service, not through IMediator.
api.MapPost("/campaigns/suggestions", (SuggestionsHandler h, Body<SuggestionsQuery> b, CancellationToken ct) => h.Handle(b.Value, ct));

api.MapPost("/accept-groups", (AcceptGroupManager m, Body<CreateAcceptGroupRequest> b) => m.Create(b.Value));
api.MapGet("/accept-groups/{id:guid}", (AcceptGroupManager m, Guid id, CancellationToken ct) => m.Get(id, ct));
api.MapPut("/accept-groups/{id:guid}", (AcceptGroupManager m, Guid id, Body<CreateAcceptGroupRequest> b) => m.Update(id, b.Value));
api.MapDelete("/accept-groups/{id:guid}", (AcceptGroupManager m, Guid id) => m.Delete(id));
api.MapPost("/accept-groups/page", (AcceptGroupManager m, Body<GetAcceptGroupsPageRequest> b, CancellationToken ct) => m.GetPage(b.Value, ct));
api.MapPost("/accept-groups/suggestions", (AcceptGroupManager m, Body<GetAcceptGroupsSuggestionRequest> b, CancellationToken ct) => m.GetSuggest(b.Value, ct));

api.MapPost("/owners", (CampaignOwnersManager m, Body<CreateOrUpdateCampaignOwnerRequest> b) => m.Create(b.Value));
api.MapGet("/owners/{id:guid}", (CampaignOwnersManager m, Guid id, CancellationToken ct) => m.Get(id, ct));
api.MapPut("/owners/{id:guid}", (CampaignOwnersManager m, Guid id, Body<CreateOrUpdateCampaignOwnerRequest> b) => m.Update(id, b.Value));
api.MapDelete("/owners/{id:guid}", (CampaignOwnersManager m, Guid id) => m.Delete(id));
api.MapPost("/owners/page", (CampaignOwnersManager m, Body<GetCampaignOwnersPageableRequest> b, CancellationToken ct) => m.Get(b.Value, ct));
api.MapPost("/owners/suggestions", (CampaignOwnersManager m, Body<GetCampaignOwnersPageableRequest> b, CancellationToken ct) => m.GetSuggest(b.Value, ct));

api.MapPost("/tags/suggestions", (CampaignTagsRetriever r, Body<GetCampaignTagsSuggestionsRequest> b, CancellationToken ct) => r.GetSuggestions(b.Value, ct));
api.MapPost("/currencies/page", (CurrencyRetriever r, Body<GetCurrencyPageRequest> b) => r.Get(b.Value));

api.MapPost("/tracks/page", (SqlTracksManager m, Body<TrackModels.GetPageRequest> b) => m.GetPage(b.Value));
api.MapGet("/tracks/{id:guid}", (SqlTracksManager m, Guid id) => m.GetById(id));
api.MapPost("/tracks/receipts", (SqlTracksManager m, Body<TrackModels.GetReceiptsForTrackRequest> b) => m.GetReceiptsForTrack(b.Value));
// One template shared by the list, count and delete routes; customerId is plain text, not a GUID.
const string customerTracks = "/campaigns/{campaignId:guid}/publishers/{publisherId:guid}/customers/{customerId}/tracks";
// All filters and paging values are optional query values and arrive as null when omitted.
api.MapGet(customerTracks, (CustomerTracksRetriever r, Guid campaignId, Guid publisherId, string customerId, bool? isDeleted, uint? page,
    uint? pageCount, DateTime? updatedAtFrom, DateTime? updatedAtTo, CancellationToken ct) =>
    r.Enumerate(campaignId, publisherId, customerId, isDeleted, page, pageCount, updatedAtFrom, updatedAtTo, ct));
// Same filters as the list route but no paging values.
api.MapGet(customerTracks + "/count", (CustomerTracksRetriever r, Guid campaignId, Guid publisherId, string customerId, bool? isDeleted,
    DateTime? updatedAtFrom, DateTime? updatedAtTo, CancellationToken ct) =>
    r.Count(campaignId, publisherId, customerId, isDeleted, updatedAtFrom, updatedAtTo, ct));
// Takes only the date bounds; isDeleted and the paging values are not passed to the deleter.
api.MapDelete(customerTracks, (CustomerTracksDeleter d, Guid campaignId, Guid publisherId, string customerId, DateTime? updatedAtFrom,
    DateTime? updatedAtTo) => d.TryDeleteAll(campaignId, publisherId, customerId, updatedAtFrom, updatedAtTo));

// MediatR requests: the body is the request, the answer is the handler's result.
Send<CampaignsQuery>("/campaigns/query");
Send<ValidateRetailersGroups.Command>("/campaigns/validate-retailers-groups");
Send<TrackCommands.DeleteByReceiptsId.Command>("/tracks/delete-by-receipt");
Send<TrackCommands.DeleteAndReenqueueByReceiptsId.Command>("/tracks/delete-and-reenqueue-by-receipt");
Send<TrackCommands.DeleteAndReenqueueByReceiptsIds.Command>("/tracks/delete-and-reenqueue-by-receipts");
Send<TrackCommands.DeleteAndReenquequeByCampaignsIds.Command>("/tracks/delete-and-reenqueue-by-campaigns");
// Mapped by hand rather than with Send, because the command's UserName is filled from IUserScope
// through a with-expression. Without the X-User-Name header the value is null; the ! changes
// nothing at run time.
api.MapPost("/tracks/delete-and-reenqueue-by-gcs-file", (IMediator m, IUserScope user, Body<TrackCommands.DeleteAndReenqueueByGcsFile.Command> b,
    CancellationToken ct) => m.Send(b.Value with { UserName = user.UserName! }, ct));

// Blocks until shutdown. The local function below can still be called above, because local
// functions may be used before their declaration.
app.Run();

// Maps a POST route whose JSON body is the request itself and whose reply is the handler's result,
// passed through the group filter.
void Send<T>(string path) => api.MapPost(path, (IMediator m, Body<T> b, CancellationToken ct) => m.Send(b.Value!, ct));

public partial class Program
{
    /// <summary>
    /// GeoJsonSerializer.CreateDefault adds NetTopologySuite's GeoJSON converters, so geometries
    /// are read and written as GeoJSON. ReferenceLoopHandling.Ignore skips a property that would
    /// lead back to an object already being written, such as a navigation that points to its parent
    /// entity.
    /// </summary>
    private static readonly JsonSerializer Serializer = GeoJsonSerializer.CreateDefault(new JsonSerializerSettings
        { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

    /// <summary>
    /// The ! only quiets the compiler: a body of literal null yields a null T.
    /// </summary>
    internal static T Read<T>(string json) => Serializer.Deserialize<T>(new JsonTextReader(new StringReader(json)))!;

    /// <summary>
    /// Responses and error bodies use the same serializer, so both get the GeoJSON converters and
    /// the loop handling.
    /// </summary>
    internal static string Write(object? value)
    {
        var writer = new StringWriter();
        Serializer.Serialize(writer, value);
        return writer.ToString();
    }

    internal static IResult Json(object? value) => Results.Content(Write(value), "application/json");

    /// <summary>
    /// Status and content type are set before the body is written, since headers go out with the
    /// first write.
    /// </summary>
    internal static Task Write(HttpContext context, int status, object value)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(Write(value));
    }
}

/// <summary>
/// A request body read with Newtonsoft.Json.
/// </summary>
public sealed record Body<T>(T Value)
{
    /// <summary>
    /// Minimal APIs call a static BindAsync(HttpContext) on a parameter type. Every Body&lt;T&gt;
    /// parameter therefore reads the whole request body as text and deserializes it with the
    /// Newtonsoft serializer instead of System.Text.Json; a malformed body throws from
    /// Newtonsoft.Json during binding.
    /// </summary>
    public static async ValueTask<Body<T>> BindAsync(HttpContext context) =>
        new(Program.Read<T>(await new StreamReader(context.Request.Body).ReadToEndAsync()));
}
