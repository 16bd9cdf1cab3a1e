using System.Collections.Generic;

namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Описание механики
/// </summary>
public class MechanicsDefinition
{
	/// <summary>
	///     Тип
	/// </summary>
	public MechanicsType Type { get; set; }

	/// <summary>
	///  Тип цели этапа
	/// </summary>
	public StageGoalType StageGoalType { get; set; }

	/// <summary>
	/// Тип награды этапа
	/// </summary>
	public StageRewardType StageRewardType { get; set; }

	/// <summary>
	///  Стратегия округления награды этапа
	/// </summary>
	public RewardRoundingStrategy RewardRoundingStrategy { get; set; }

	/// <summary>
	///  Задание
	/// </summary>
	public IReadOnlyCollection<CampaignStage> Stages { get; set; } = null!;

	/// <summary>
	/// Ограничения
	/// </summary>
	public MechanicsDefinitionConstraints Constraints { get; set; } = null!;

	/// <summary>
	/// должны быть 1 продукт с ProductType.RewardedBonus
	/// </summary>
	public IReadOnlyCollection<string> RewardableCampaignProductCodes { get; set; } = null!;
}
