using System.Text;
using Campaign.Storage;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Npgsql;

namespace Campaign.Management.Tests;

/// <summary>
/// The program as it joins its classes, on a database of its own (one per test class through IClassFixture), which is
/// dropped on dispose. The base connection string comes from ConnectionStrings__Campaign.
/// Stand-in data: put settings in <see cref="Settings"/> (a subclass) or fill the stand-ins' stores through <see cref="Get{T}"/>.
/// </summary>
public class CampaignApp : WebApplicationFactory<Program>
{
    private readonly string _connectionString = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("ConnectionStrings__Campaign")
        ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres")
    {
        Database = $"campaign_test_{Guid.NewGuid():N}"
    }.ConnectionString;

    protected virtual Dictionary<string, string?> Settings => [];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Campaign", _connectionString);
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Sends a request with a Newtonsoft JSON body and the sign-in header.
    /// </summary>
    public Task<HttpResponseMessage> Send(HttpMethod method, string url, object? body = null, string user = "tester")
    {
        var request = new HttpRequestMessage(method, url) { Headers = { { "X-User-Name", user } } };
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        return CreateClient().SendAsync(request);
    }

    public static async Task<T> Read<T>(HttpResponseMessage response) =>
        JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync())!;

    private bool _dropped;

    public override async ValueTask DisposeAsync()
    {
        if (!_dropped)
        {
            _dropped = true;
            using var scope = Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<CampaignDbContext>().Database.EnsureDeletedAsync();
        }
        await base.DisposeAsync();
    }
}
