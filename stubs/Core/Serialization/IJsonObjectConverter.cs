// Stands in for the maker's framework Core.Serialization.IJsonObjectConverter<T>.
namespace Core.Serialization;

public interface IJsonObjectConverter<T>
{
    string Serialize(T value);

    T? Deserialize(string json);
}
