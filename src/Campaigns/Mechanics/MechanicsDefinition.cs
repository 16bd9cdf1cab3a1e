using System.Collections.Generic;
using Campaign.Management.Contracts.Campaigns.Mechanics;

namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
///     Описание механики
/// </summary>
public record MechanicsDefinition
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

	public TimeSpan? RewardLifetime { get; set; }
	public uint? MaxCalculationsCount { get; set; }
	public string? TimeZone { get; set; }
	public CampaignMechanicsType MechanicsType { get; set; }
	public string? LimitGoalReachOperand { get; set; }
	public MechanicsFacetGroupValueType FacetGroupValueType { get; set; }
}
