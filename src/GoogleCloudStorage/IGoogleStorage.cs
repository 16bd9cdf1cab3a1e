using Google.Apis.Storage.v1.Data;

namespace Campaign.Management.GoogleCloudStorage;

/// <summary>
/// Reads and deletes objects in Google Cloud Storage buckets.
/// </summary>
public interface IGoogleStorage
{
    Task<Google.Apis.Storage.v1.Data.Object> GetObjectAsync(string bucket, string name, CancellationToken cancellationToken);

    Task<MemoryStream> DownloadObjectAsync(string bucket, string name, CancellationToken cancellationToken);

    Google.Api.Gax.PagedAsyncEnumerable<Objects, Google.Apis.Storage.v1.Data.Object> ListObjectsAsync(string bucket, string name);

    Task DeleteAsync(string bucket, string name, CancellationToken cancellationToken);
}
