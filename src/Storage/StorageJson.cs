using Newtonsoft.Json;

namespace Campaign.Storage;

/// <summary>Writes values as JSON text for the string columns that hold JSON.</summary>
public class StorageJson
{
    public string Serialize<T>(T value) => JsonConvert.SerializeObject(value);
}
