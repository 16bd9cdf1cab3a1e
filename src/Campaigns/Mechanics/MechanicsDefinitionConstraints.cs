namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Возможные ограничения
/// </summary>
public class MechanicsDefinitionConstraints
{
	/// <summary>
	///     Минимальная цена товара, которую нужно купить, чтобы получить "прогресс track"
	/// </summary>
	public long? MinPrice { get; set; }

	/// <summary>
	///     Минимальная сумма чека, чтобы засчитать "прогресс track"
	/// </summary>
	public long? MinAmountForProgress { get; set; }

	/// <summary>
	///     Максимальная сумма чека учитываемая - больше особой роли не играет
	/// </summary>
	public long? MaxAmount { get; set; }

	/// <summary>
	///     Максимальная сумма чека учитываемого для "прогресса track" - больше особой роли не играет
	/// </summary>
	public long? MaxAmountForProgress { get; set; }

	/// <summary>
	///     Максимальная награда за "track"
	/// </summary>
	public long? MaxTrackReward { get; set; }

	/// <summary>
	///     Максимальная сумма, которую будет рассматривать сервис при подсчете статусов чека
	/// </summary>
	public long? MaxConsiderableAmountForReceipt { get; set; }

	/// <summary>
	///     Максимальная сумма, которую будет рассматривать сервис при подсчете "прогресса track"
	/// </summary>
	public long? MaxConsiderableProgressAmountForReceipt { get; set; }

	/// <summary>
	///     Максимальное кол-во "track" для участия
	/// </summary>
	public int? MaxTracksCount { get; set; }

	/// <summary>
	///     Максимальное кол-во предметов в чеке, которые будет рассматривать сервис при подсчетах статусов для чека
	/// </summary>
	public long? MaxConsiderableObjectsCountForReceipt { get; set; }

	/// <summary>
	///     Максимальное кол-во предметов в чеке, которые будет рассматривать сервис при подсчете "прогресса track"
	/// </summary>
	public long? MaxConsiderableProgressObjectsCountForReceipt { get; set; }

	/// <summary>
	/// Maximum reward for one buyer address, nullable like the other limits here.
	/// </summary>
	public long? MaxRewardForOneBuyerAddress { get; set; }

	/// <summary>
	///     Максимальное кол-во "track" за период
	/// </summary>
	public MaxTracksCountForPeriod? MaxTracksCountForPeriod { get; set; }
}
