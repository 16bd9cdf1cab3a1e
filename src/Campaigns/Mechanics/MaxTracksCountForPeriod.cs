namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Максимальное кол-во "track" за период
/// </summary>
public class MaxTracksCountForPeriod
{
	/// <summary>
	/// Value caps the tracks counted within one Period.
	/// </summary>
	public uint Value { get; set; }
	public Period Period { get; set; }
}
