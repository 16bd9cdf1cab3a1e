using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Campaign.Contracts;

/// <summary>
/// Additional criteria of a campaign. The code reads none of its fields, so they are kept as they come.
/// </summary>
public class AdditionalCampaignCriteria
{
    [JsonExtensionData]
    public IDictionary<string, JToken>? Values { get; set; }
}
