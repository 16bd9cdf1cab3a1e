namespace Campaign.Management.Campaigns;

/// <summary>
/// Sort keys of the campaign list.
/// </summary>
public enum CampaignSortOptions
{
    FinishedAt,
    BudgetSpent,
    StartedAt,
    Code,
    ProductsTitle,
    Name,
    CreatedAt,
    UpdatedAt,
    Type
}
