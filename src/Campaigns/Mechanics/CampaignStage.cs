namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Этап кампании
/// </summary>
public class CampaignStage
{
	/// <summary>
	/// Goal is decimal, while Reward is a whole long amount.
	/// </summary>
	public decimal Goal { get; set; }

	public long Reward { get; set; }
}
