/*
 * Mechanics part of CampaignDto: just its Id and Code.
 */
namespace Campaign.Management.Tracks.Models;

public class CampaignMechanicsDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
}
