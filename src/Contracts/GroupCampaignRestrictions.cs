using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Campaign.Contracts;

/// <summary>
/// Restrictions of a group campaign. The code reads none of its fields, so they are kept as they come.
/// </summary>
public class GroupCampaignRestrictions
{
    [JsonExtensionData]
    public IDictionary<string, JToken>? Values { get; set; }
}
