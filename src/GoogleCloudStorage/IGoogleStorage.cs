namespace Campaign.Management.GoogleCloudStorage;

/// <summary>
/// Reads objects in Google Cloud Storage buckets.
/// </summary>
public interface IGoogleStorage
{
    Task<Google.Apis.Storage.v1.Data.Object> GetObjectAsync(string bucket, string name, CancellationToken cancellationToken);

    Task<MemoryStream> DownloadObjectAsync(string bucket, string name, CancellationToken cancellationToken);
}
