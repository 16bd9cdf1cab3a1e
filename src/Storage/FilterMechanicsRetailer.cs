namespace Campaign.Storage;

public class FilterMechanicsRetailer
{
    public Guid Id { get; set; }
    public Guid CampaignMechanicsId { get; set; }
    public RetailersFilterType RetailersFilterType { get; set; }
    /// <summary>
    /// Retailer ids, network names, INNs or outlet ids, by RetailersFilterType.
    /// </summary>
    public string[] ListContent { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
