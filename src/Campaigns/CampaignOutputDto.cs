/*
 * Extends CampaignDto with creation and update times, spent budget, owner and brand as id-name
 * pairs, participant count and personal-data consent fields; LastModified, unlike the timestamps,
 * is not nullable.
 */
using Core.Contracts.Http;
using Core.Serialization;

namespace Campaign.Management.Campaigns;

public class CampaignOutputDto : CampaignDto
{
    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public long? BudgetSpent { get; set; }

    public IdNameDto Owner { get; set; }

    public IdNameDto Brand { get; set; }

    public DateTime LastModified { get; set; }
    public int? ParticipantsCount { get; set; }
    public bool PersonalDataConsentRequired { get; set; }
    public string? PersonalDataOfferText { get; set; }
}
