/*
 * Wraps a single Guid, LastId, which only the constructor sets and which is read-only afterwards.
 */
using Campaign.Storage;
using Core.Contracts.Http.Converters;
using Core.Serialization;

namespace Campaign.Management.Campaigns;

public class CampaignsCursor
{
    public CampaignsCursor(Guid lastId)
    {
        LastId = lastId;
    }
    
    public Guid LastId { get; }
}
