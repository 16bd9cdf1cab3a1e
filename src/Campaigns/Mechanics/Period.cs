namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Период
/// </summary>
public class Period
{
	/// <summary>
	///     Значение
	/// </summary>
	public uint Value { get; set; }

	/// <summary>
	///     Единица измерения периоды
	/// </summary>
	public PeriodUnits Units { get; set; }
}
