using System;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrackMechanics" в расчётном формате
/// </summary>
public class CustomerTrackMechanics
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public Guid Id { get; set; }
}
