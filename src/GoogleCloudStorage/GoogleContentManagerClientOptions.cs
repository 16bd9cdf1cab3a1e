/*
 * Holds the credentials JSON that GoogleStorage passes to GoogleCredential.FromJson.
 */
namespace Campaign.Management.GoogleCloudStorage;

public class GoogleContentManagerClientOptions
{
    public string Credentials { get; set; }
}
