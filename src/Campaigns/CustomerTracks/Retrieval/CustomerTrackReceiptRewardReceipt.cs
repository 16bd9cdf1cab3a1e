namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackReceiptRewardReceipt" в расчётном формате
/// </summary>
public sealed class CustomerTrackReceiptRewardReceipt
{
    /// <summary>
    /// Код валюты
    /// </summary>
    public string Currency { get; set; }

    /// <summary>
    /// Сумма кешбека
    /// </summary>
    public long? Cashback { get; set; }
}
