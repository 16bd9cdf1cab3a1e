// Stands in for the Receipts service's Newtonsoft converter (Platform.Receipts.Primitives.Documents.Json): a DateTime?
// is read and written as a date of unspecified kind, with no offset.
using System.Globalization;
using Newtonsoft.Json;

namespace Platform.Receipts.Primitives.Documents.Json;

public sealed class NsJsonUnspecifiedDateTimeConverter : JsonConverter<DateTime?>
{
    public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        // An offset in a string the reader left unparsed is dropped: the clock time is taken as written.
        return reader.Value switch
        {
            null => null,
            DateTime dateTime => DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified),
            var value => DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture).DateTime
        };
    }

    public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
    {
        if (value is null)
            writer.WriteNull();
        else
            writer.WriteValue(value.Value.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
    }
}
