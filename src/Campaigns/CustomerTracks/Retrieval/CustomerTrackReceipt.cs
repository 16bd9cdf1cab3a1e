using System;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackReceipt" в расчётном формате
/// </summary>
public sealed class CustomerTrackReceipt
{
    /// <summary>
    /// Идентификатор чека
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Связанные с чеком запросы
    /// </summary>
    public CustomerTrackReceiptRequest[] Requests { get; set; }

    /// <summary>
    /// Награды по чеку
    /// </summary>
    public CustomerTrackReceiptRewards Rewards { get; set; }
}
