using System;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackReceiptRewardPosition" в расчётном формате
/// </summary>
public sealed class CustomerTrackReceiptRewardPosition
{
    /// <summary>
    /// Позиция по индексу в чеке
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Код валюты
    /// </summary>
    public string Currency { get; set; }

    /// <summary>
    /// Сумма кешбека
    /// </summary>
    public long? Cashback { get; set; }
}
