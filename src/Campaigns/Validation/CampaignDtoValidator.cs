/*
 * Adds a uniqueness check on the campaign code to the rules that CampaignDtoValidatorBase sets up,
 * using the campaign context it is given.
 */
using Campaign.Management;
using Campaign.Storage;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace Campaign.Management.Campaigns.Validation;
public class CampaignDtoValidator : CampaignDtoValidatorBase
{
  public CampaignDtoValidator(CampaignDbContext campaignDbContext, Platform.Publishers.Storage.PublisherDbContext publisherDbContext) : base(campaignDbContext, publisherDbContext)
  {
    // Passes only when no stored campaign has this code.
    RuleFor(x => x.Code)
      .MustAsync(async (x, ct) => (await campaignDbContext.Campaigns.Where(y => y.Code == x).CountAsync(ct)) == 0)
      .WithMessage("duplicate");
  }
}
