namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackReceiptRewards" в расчётном формате
/// </summary>
public sealed class CustomerTrackReceiptRewards
{
    /// <summary>
    /// Кешбек по сумме чека
    /// </summary>
    public CustomerTrackReceiptRewardReceipt Receipt { get; set; }

    /// <summary>
    /// Кешбек по позициям
    /// </summary>
    public CustomerTrackReceiptRewardPosition[] Positions { get; set; }
}
