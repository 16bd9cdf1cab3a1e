// Stand-in for Google Cloud Storage: an IGoogleStorage over a local folder, where a bucket is a sub-folder and an
// object name is a relative path in it. Used when the setting "GoogleStorage:Folder" is given. It is compiled into
// src (see Campaign.Management.csproj), since IGoogleStorage is the service's own interface.
using System.Net;
using Google;
using Microsoft.Extensions.Configuration;

namespace Campaign.Management.GoogleCloudStorage;

public sealed class FolderGoogleStorage(IConfiguration configuration) : IGoogleStorage
{
    private readonly string _folder = configuration["GoogleStorage:Folder"]!;

    public Task<Google.Apis.Storage.v1.Data.Object> GetObjectAsync(string bucket, string name, CancellationToken cancellationToken)
    {
        var file = new FileInfo(GetPath(bucket, name));
        return Task.FromResult(new Google.Apis.Storage.v1.Data.Object
        {
            Bucket = bucket, Name = name, Size = (ulong)file.Length
        });
    }

    public async Task<MemoryStream> DownloadObjectAsync(string bucket, string name, CancellationToken cancellationToken)
    {
        return new MemoryStream(await File.ReadAllBytesAsync(GetPath(bucket, name), cancellationToken));
    }

    // A missing object throws what the server's 404 gives.
    private string GetPath(string bucket, string name)
    {
        var path = Path.Combine(_folder, bucket, name);
        if (!File.Exists(path))
            throw new GoogleApiException("storage", $"No such object: {bucket}/{name}") { HttpStatusCode = HttpStatusCode.NotFound };
        return path;
    }
}
