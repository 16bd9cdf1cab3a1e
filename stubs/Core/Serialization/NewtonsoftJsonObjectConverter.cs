// Stands in for the maker's framework JSON converter behind IJsonObjectConverter<T>: Newtonsoft.Json, reference loops skipped.
using Newtonsoft.Json;

namespace Core.Serialization;

public class NewtonsoftJsonObjectConverter<T> : IJsonObjectConverter<T>
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
    };

    public string Serialize(T value) => JsonConvert.SerializeObject(value, Settings);

    public T? Deserialize(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
}
