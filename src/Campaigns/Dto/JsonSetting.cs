using NetTopologySuite.IO;
using Newtonsoft.Json;

namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// Newtonsoft settings that carry the GeoJSON converters, so NetTopologySuite features serialise as GeoJSON.
/// </summary>
public static class JsonSetting
{
    public static readonly JsonSerializerSettings JsonSerializerSettings = new()
    {
        Converters = GeoJsonSerializer.Create().Converters.ToList()
    };
}
