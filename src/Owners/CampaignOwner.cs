/*
 * Owner model the manager returns; the manager sets only TotalCount on Campaigns, never campaign
 * items.
 */
using System;
using Core.Contracts.Http;
using Campaign.Storage;

namespace Campaign.Management.Owners;

public class CampaignOwner
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public PageableReadOnlyCollection<object> Campaigns { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
