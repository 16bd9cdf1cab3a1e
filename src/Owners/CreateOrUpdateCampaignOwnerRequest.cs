namespace Campaign.Management.Owners;

/// <summary>
///     Запрос на создание/редактирование владельца кампаний
/// </summary>
public class CreateOrUpdateCampaignOwnerRequest
{
    /// <summary>
    ///     Название
    /// </summary>
    public string Name { get; set; }
}
