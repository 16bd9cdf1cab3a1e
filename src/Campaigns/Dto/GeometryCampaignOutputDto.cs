/*
 * A campaign as output: its code, optional publisher, active window, both spending limits, and
 * each mechanic with its filters.
 */
namespace Campaign.Management.Campaigns.Dto;

public class GeometryCampaignOutputDto
{
    public Guid Id { get; set; }

    public string Code { get; set; }

    public Guid? PublisherId { get; set; }

    public DateTime StartDateTime { get; set; }

    public DateTime EndDateTime { get; set; }

    public long? LoyaltyPaymentLimit { get; set; }

    public long? MaxDiscountTotal { get; set; }

    public GeometryMechanicOutputDto[] Mechanics { get; set; }
}
