using System;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

/// <summary>
/// Модель "CustomerTrack" в расчётном формате
/// </summary>
public sealed class CustomerTrack
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Дата обновления
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Дата удаления
    /// </summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>
    /// Общая награда
    /// </summary>
    public long TotalCashback { get; set; }

    /// <summary>
    /// Признак активности
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Механики
    /// </summary>
    public CustomerTrackMechanics Mechanics { get; set; }

    /// <summary>
    /// Связанные чеки
    /// </summary>
    public CustomerTrackReceipt[] Receipts { get; set; }
}
