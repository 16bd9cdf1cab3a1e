/*
 * Turns the mechanics of a campaign input into new storage rows without awaiting anything, so the
 * returned task is already complete. Product codes marked rewardable in the facet and additional
 * groups are gathered once. They are handed to every definition the mapper builds, and each
 * definition is stored in serialized form.
 */
using Campaign.Management.Campaigns.Dto;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Storage;
using Core.Serialization;

namespace Campaign.Management.Campaigns.Calculations;

/// <summary>
/// Builds the mechanics rows of a campaign input, as the main Create does. Touches no storage, since it runs
/// together with the geo filters.
/// </summary>
public class CampaignMechanicsCalculator : ICampaignMechanicsCalculator
{
    private readonly IJsonObjectConverter<MechanicsDefinition> _mechanicsDefinitionConverter;

    public CampaignMechanicsCalculator(IJsonObjectConverter<MechanicsDefinition> mechanicsDefinitionConverter)
    {
        _mechanicsDefinitionConverter = mechanicsDefinitionConverter;
    }

    public Task<ICollection<CampaignMechanics>> HandleCampaignMechanics(CampaignInputDto input, CancellationToken ct)
    {
        // One timestamp for the whole batch, so every row's CreatedAt and UpdatedAt match.
        var utcNow = DateTime.UtcNow;
        // A null group list counts as empty, and duplicates are dropped. For example, facet items
        // A and B (only A rewardable) plus additional items A and C (both rewardable) give [A, C].
        var rewardableCodes = (input.FacetGroups?.Items.Where(x => x.IsRewardable).Select(x => x.CampaignProductCode) ?? [])
            .Concat(input.AdditionalCampaignGroups?.Items.Where(x => x.IsRewardable).Select(x => x.CampaignProductCode) ?? [])
            .Distinct()
            .ToArray();

        // A null Mechanics gives an empty list, a null Type becomes the enum's default value, and
        // every new row starts at version 1.
        ICollection<CampaignMechanics> mechanics = (input.Mechanics ?? [])
            .Select(dto => new CampaignMechanics
            {
                Code = dto.Code,
                Name = dto.Name,
                IsDefault = dto.IsDefault,
                Type = dto.Type.GetValueOrDefault(),
                MechanicsType = dto.MechanicsType?.ToString(),
                CreatedAt = utcNow,
                UpdatedAt = utcNow,
                Class = "default",
                Version = 1,
                DefinitionVersion = 1,
                Definition = _mechanicsDefinitionConverter.Serialize(
                    CampaignManager.MechanicsDtoToMechanicsDefinition(dto, rewardableCodes))
            })
            .ToList();
        return Task.FromResult(mechanics);
    }
}
