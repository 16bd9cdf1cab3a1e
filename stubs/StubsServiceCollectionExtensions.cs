// Stand-in registration: puts the stand-ins for the maker's framework (Core.*), the platform's other services
// (Platform.*) and Google Cloud Storage into the service collection, filled from configuration.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs;

public static class StubsServiceCollectionExtensions
{
    public static IServiceCollection AddStubs(this IServiceCollection services, IConfiguration configuration)
    {
        // Core.*
        services.AddSingleton(typeof(Core.Serialization.IJsonObjectConverter<>),
            typeof(Core.Serialization.NewtonsoftJsonObjectConverter<>));
        services.AddSingleton(typeof(Core.RabbitMqTransport.IBusPublisher<>),
            typeof(Core.RabbitMqTransport.InMemoryBusPublisher<>));
        services.AddSingleton<Core.CallAsync.ICallAsync, Core.CallAsync.BackgroundCallAsync>();

        // Platform.* and Google Cloud Storage (their MediatR handlers come with AddMediatR over this assembly)
        services.AddSingleton(new Platform.Retailers.Internal.Client.KktListClient(
            configuration.GetSection("Retailers:KktLists").Get<List<Platform.Retailers.Internal.Client.KktList>>() ?? []));
        services.AddSingleton(new Platform.Retailers.Contracts.RetailersGroups.GetPage.RetailersGroupsData(
            configuration.GetSection("Retailers:Groups")
                .Get<List<Platform.Retailers.Contracts.RetailersGroups.GetPage.RetailersGroup>>() ?? []));
        services.AddDbContext<Platform.Publishers.Storage.PublisherDbContext>((provider, options) =>
            options.UseNpgsql(provider.GetRequiredService<IConfiguration>().GetConnectionString("Campaign")));
        services.AddSingleton<Platform.Audit.Contracts.AuditEvents>();
        // Receipts ("Receipts"), Receipt Requests ("ReceiptRequests"), Recalculator, Background Jobs, document locks
        // ("Locking:LockedDocumentIds"); the Google Cloud Storage folder stand-in is stubs/GoogleCloudStorage, compiled into src.
        services.AddSingleton<Platform.Receipts.ReceiptsStore>();
        services.AddSingleton<Platform.ReceiptRequests.App.Client.ReceiptRequestsClient>();
        services.AddSingleton<Platform.ReceiptRequestRecalculator.RecalculationQueue>();
        services.AddSingleton<Platform.BackgroundJobs.App.Client.JobsClient>();
        services.AddSingleton<Platform.ReceiptPipeline.Locking.DocumentLocker>();
        services.AddSingleton<Platform.ReceiptPipeline.Locking.IDocumentLocker>(provider =>
            provider.GetRequiredService<Platform.ReceiptPipeline.Locking.DocumentLocker>());

        return services;
    }
}
