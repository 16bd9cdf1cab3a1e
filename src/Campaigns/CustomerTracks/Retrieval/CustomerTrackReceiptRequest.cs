using System;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackReceiptRequest" в расчётном формате
/// </summary>
public sealed class CustomerTrackReceiptRequest
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public Guid Id { get; set; }
}
