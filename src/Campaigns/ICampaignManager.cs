/*
 * Declares a campaign-manager interface with no members, so any class can implement it without
 * adding code.
 */
using System;
using Campaign.Management.Campaigns;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Contracts.Http.Converters;
using Core.Serialization;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;
using Type = Campaign.Storage.Type;

namespace Campaign.Management.Campaigns;

public interface ICampaignManager
{
}
