using System;
using Campaign.Management.Campaigns;
using Campaign.Management.GlobalStatistics.Output;
using Campaign.Management.Reports.ReceiptsReport;
using Campaign.Management.Campaigns.StatisticsOutputs.CampaignGroups;
using Campaign.Management.Time;
using Campaign.Storage;
using Campaign.Storage.Statuses;
using Core.Contracts.Http;
using Core.Contracts.Http.Converters;
using Core.Serialization;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;
using BundleItem = Platform.ReceiptRequests.Contracts.BundleItem;
using Type = Campaign.Storage.Type;

namespace Campaign.Management.Campaigns;

/// <summary>
/// Campaign management operations, implemented by the partial CampaignManager class.
/// </summary>
public interface ICampaignManager
{
}
