/*
 * Adapts Google Cloud Storage to IGoogleStorage through one StorageClient. The client is built
 * from JSON credentials taken from options. It reads object metadata, downloads whole objects into
 * memory, lists objects by name prefix, and deletes objects.
 */
using System.Net;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Options;

namespace Campaign.Management.GoogleCloudStorage;

/// <inheritdoc cref="IGoogleStorage" />
public sealed class GoogleStorage : IGoogleStorage
{
    private readonly StorageClient _googleClient;

    public GoogleStorage(
        IOptions<GoogleContentManagerClientOptions> options)
    {
        var googleCredential = GoogleCredential.FromJson(options.Value.Credentials);
        // Credentials are parsed and the client is created once, in the constructor, so malformed
        // credentials JSON fails when the service is constructed rather than on first use.
        _googleClient = StorageClient.Create(googleCredential);
    }

    public async Task<Google.Apis.Storage.v1.Data.Object> GetObjectAsync(
        string bucket, string name, CancellationToken cancellationToken)
    {
        return await _googleClient.GetObjectAsync(bucket: bucket, objectName: name,
            cancellationToken: cancellationToken);
    }

    public async Task<MemoryStream> DownloadObjectAsync(string bucket, string name,
        CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();
        await _googleClient.DownloadObjectAsync(bucket, name, stream, cancellationToken: cancellationToken);
        // The whole object is buffered in memory. The stream is rewound so the caller reads from
        // the start, and the caller owns and must dispose it.
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    public Google.Api.Gax.PagedAsyncEnumerable<Objects, Google.Apis.Storage.v1.Data.Object> ListObjectsAsync(
        string bucket, string name)
    {
        // The name is used as a prefix, so every object whose name begins with it is listed.
        // Results are fetched page by page as they are enumerated.
        return _googleClient.ListObjectsAsync(bucket: bucket, prefix: name);
    }

    // Ignores 'NotFound' http status code on Google API call
    public async Task DeleteAsync(string bucket, string name, CancellationToken cancellationToken)
    {
        // Any other status code or exception type still propagates to the caller.
        try
        {
            await _googleClient.DeleteObjectAsync(bucket, name, cancellationToken: cancellationToken);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
        }
    }
}
