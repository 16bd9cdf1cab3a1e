/*
 * Reads, creates, patches and changes the status of campaigns held in campaignRepository. Add and
 * update both go through UpsertCampaign, which builds geo filter carriers and mechanic
 * calculations concurrently, passes both to campaignSaver, then re-reads the campaign and maps it
 * to a DTO. Each geo filter input becomes a CampaignMechanics carrier with features serialized to
 * JSON, retailer filters and an optional hash group; GetMechanicsWithGeometryById turns those
 * stored strings back into a FeatureCollection. Patches replace only the fields they supply, and
 * the status change runs in a ReadCommitted transaction under the context's execution strategy.
 */
using Campaign.Management.Campaigns.Calculations;
using Campaign.Management.Campaigns.Dto;
using Campaign.Management.Campaigns.GeoFilters;
using Campaign.Management.Campaigns.GeoFilters.Dto;
using Campaign.Management.Retailers;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Serialization;
using Core.Storage;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Features;
using NetTopologySuite.IO.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Campaign.Management.Campaigns
{
	public partial class CampaignManager : ICampaignManager
	{
		/// <summary>
		/// Streams id, code and mechanic id/code pairs of campaigns that are not deleted. The Ids
		/// and Codes filters combine with AND, so an empty request streams every such campaign.
		/// </summary>
		public async IAsyncEnumerable<CampaignIdCodesOutputDto> GetCampaignsIdCodes(GetIdsAndCodesRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
		{
			var query = campaignRepository.Campaigns
				.AsQueryable()
				.Include(c => c.CampaignMechanics)
				.AsNoTracking()
				.NotDeleted();

			// The "?.Any() == true" test treats a null list and an empty list alike and skips that
			// filter.
			if (request.Ids?.Any() == true) {
				query = query.Where(c => request.Ids.Contains(c.Id));
			}

			if (request.Codes?.Any() == true) {
				query = query.Where(c => request.Codes.Contains(c.Code));
			}

			// Rows are yielded as the query is read rather than buffered first, and ct is handed
			// to the async enumerator.
			await foreach (var campaign in query.AsAsyncEnumerable().WithCancellation(ct)) {
				yield return new CampaignIdCodesOutputDto()
				{
					Id = campaign.Id,
					Code = campaign.Code,
					Mechanics = campaign.CampaignMechanics
						.Select(cm => new IdCodeDto()
						{
							Id = cm.Id,
							Code = cm.Code
						})
						.ToArray()
				};
			}
		}

		public async Task<CampaignOutputDto> AddCampaign(CampaignInputDto input, CancellationToken ct)
		{
			// No id is passed, so UpsertCampaign reloads the new campaign by input.Code.
			return await UpsertCampaign(input, ct);
		}

		public async Task<CampaignOutputDto> UpdateCampaign(Guid id, CampaignInputDto input, CancellationToken ct)
		{
			return await UpsertCampaign(input, ct, id);
		}

		/// <summary>
		/// Each patch loads only the non-deleted mechanics, their non-deleted geo and retailer
		/// filters and the non-deleted hash groups. It applies the non-null parts as whole
		/// replacements and saves once per patch, so earlier patches stay saved if a later one
		/// throws.
		/// </summary>
		public async Task UpsertPatchCampaigns(CampaignPatchInputDto[] inputPatchModel, CancellationToken ct)
		{
			foreach (var inputPatch in inputPatchModel)
			{
				var campaign = await campaignRepository.Campaigns
									.Include(m => m.CampaignMechanics.Where(e => !e.DeletedAt.HasValue))
									.ThenInclude(cm => cm.FilterMechanicsGeoObjects.Where(e => !e.DeletedAt.HasValue))
									.Include(m => m.CampaignMechanics.Where(e => !e.DeletedAt.HasValue))
									.ThenInclude(cm => cm.FilterMechanicsRetailers.Where(e => !e.DeletedAt.HasValue))
									.Include(m => m.CampaignsHashGroups.Where(e => !e.DeletedAt.HasValue))
									.FindByGuid(inputPatch.Id, ct);

				// Null leaves the codes unchanged, while an empty array replaces them with
				// nothing.
				if (inputPatch.ExcludedCampaignCodes != null)
				{
					campaign.ExcludedCampaignCodes = inputPatch.ExcludedCampaignCodes;
				}

				// The "?? []" only guards the Any check; the loop reads the property itself, which
				// is non-null whenever it is reached.
				var campaignMechanicsUpdates = inputPatch.CampaignMechanicsUpdates ?? [];
				if (campaignMechanicsUpdates.Any())
				{
					foreach (var campaignMechanicUpdate in inputPatch.CampaignMechanicsUpdates)
					{
						// Mechanic updates are matched by Code, and entries with no matching
						// loaded mechanic are skipped without error.
						var campaignMechanic = campaign.CampaignMechanics.FirstOrDefault(cm => cm.Code == campaignMechanicUpdate.Code);
						if (campaignMechanic != null)
						{
							if (campaignMechanicUpdate.MechanicsDiscountRestrictionTypesUpsert != null)
							{
								campaignMechanic.MechanicsDiscountRestrictionTypes = campaignMechanicUpdate.MechanicsDiscountRestrictionTypesUpsert;
							}

							if (campaignMechanicUpdate.DistributionSegmentLimitsUpsert != null)
							{
								campaignMechanic.DistributionSegmentLimits = campaignMechanicUpdate.DistributionSegmentLimitsUpsert;
							}

							if (campaignMechanicUpdate.UniqueBuyersMetadataUpsert != null)
							{
								campaignMechanic.UniqueBuyersMetadata = campaignMechanicUpdate.UniqueBuyersMetadataUpsert;
							}
						}
					}
				}

				var campaignMechanicsGeoFiltersUpdates = inputPatch.CampaignMechanicsGeoFiltersUpdates ?? [];
				if (campaignMechanicsGeoFiltersUpdates.Any())
				{
					foreach (var campaignMechanicGeoFilterUpdate in inputPatch.CampaignMechanicsGeoFiltersUpdates)
					{
						// Geo filter updates are matched by mechanic Id, not Code, unlike the
						// mechanic updates above.
						var campaignMechanicGeoFilter = campaign.CampaignMechanics.FirstOrDefault(cm => cm.Id == campaignMechanicGeoFilterUpdate.Id);
						if (campaignMechanicGeoFilter != null)
						{
							if (campaignMechanicGeoFilterUpdate.FilterMechanicsGeoObjectsUpsert != null)
							{
								// The supplied collection takes the place of the loaded one rather
								// than being merged into it row by row.
								campaignMechanicGeoFilter.FilterMechanicsGeoObjects = campaignMechanicGeoFilterUpdate.FilterMechanicsGeoObjectsUpsert;
							}

							if (campaignMechanicGeoFilterUpdate.FilterMechanicsRetailersUpsert != null)
							{
								campaignMechanicGeoFilter.FilterMechanicsRetailers = campaignMechanicGeoFilterUpdate.FilterMechanicsRetailersUpsert;
							}
						}
					}
				}

				var campaignHashUpdates = inputPatch.CampaignHashGroupUpdates ?? [];
				if (campaignHashUpdates.Any())
				{
					foreach (var campaignHashUpdate in inputPatch.CampaignHashGroupUpdates)
					{
						var campaignHash = campaign.CampaignsHashGroups.FirstOrDefault(c => c.Id == campaignHashUpdate.Id);
						if (campaignHash != null)
						{
							// Both values are assigned with no null check, unlike the mechanic
							// fields, so a null in the patch overwrites the stored value.
							campaignHash.HashValues = campaignHashUpdate.HashValues;
							campaignHash.NonFixedSizeHashValuesCount = campaignHashUpdate.NonFixedSizeHashValuesCount;
						}
					}
				}
				await campaignRepository.SaveChangesAsync(ct);
			}
		}

		public async Task<CampaignOutputDto> GetById(Guid id, CancellationToken ct)
		{
			var campaign = await campaignRepository.GetCampaignById(id, ct);
			// true selects the full DTO mapping, while GetMechanicsById below passes false for the
			// head mapping.
			return GetOutputCampaign(campaign, true);
		}

		public async Task<CampaignOutputDto> GetMechanicsById(Guid id, CancellationToken ct)
		{
			var campaign = await campaignRepository.GetCampaignWithMechanicsById(id, ct);
			return GetOutputCampaign(campaign, false);
		}

		/// <summary>
		/// Only include-type retailer filters are output: Include, NetworkInclude, TaxpayerInclude
		/// and ObjectInclude.
		/// </summary>
		public async Task<GeometryCampaignOutputDto> GetMechanicsWithGeometryById(Guid id, CancellationToken ct)
		{
			var campaign = await campaignRepository.GetCampaignWithMechanicsById(id, ct);
			// Sorting descending on the bool moves the default mechanic to the front, because true
			// sorts after false. With mechanics A, B, C and default B, the order becomes B, A, C,
			// since LINQ ordering is stable.
			var campaignMechanics = campaign.CampaignMechanics
				.Select(cm => new GeometryMechanicOutputDto
				{
					Code = cm.Code,
					MechanicsTypeCode = cm.MechanicsType,
					FilterGeometry = GetFeatureCollectionFromCampaignMechanicGeometry(cm),
					FilterRetailers = cm.FilterMechanicsRetailers
						.Where(r => r.RetailersFilterType == RetailersFilterType.Include
									|| r.RetailersFilterType == RetailersFilterType.NetworkInclude
									|| r.RetailersFilterType == RetailersFilterType.TaxpayerInclude
									|| r.RetailersFilterType == RetailersFilterType.ObjectInclude)
						.Select(r => new FilterRetailerOutputDto
						{
							Id = r.Id,
							FilterType = (RetailersFilterTypeDto)r.RetailersFilterType,
							ListContent = r.ListContent
						})
						.ToArray()
				})
				.OrderByDescending(m => m.Code == campaign.DefaultMechanic)
				.ToArray();

			return new GeometryCampaignOutputDto()
			{
				Id = campaign.Id,
				Code = campaign.Code,
				PublisherId = campaign.PublisherId,
				StartDateTime = campaign.StartedAt,
				EndDateTime = campaign.FinishedAt,
				LoyaltyPaymentLimit = campaign.LoyaltyPaymentLimit,
				MaxDiscountTotal = campaign.MaxDiscountSum,
				Mechanics = campaignMechanics
			};
		}

		/// <summary>
		/// The execution strategy may run the lambda again, so the transaction is opened and the
		/// campaign re-read inside it on each attempt. The lambda uses its own cancellationToken.
		/// </summary>
		public async Task<CampaignOutputDto> SetStateById(Guid id, CampaignStatus state, CancellationToken ct)
		{
			var strategy = _dbContext.Database.CreateExecutionStrategy();
			return await strategy.ExecuteAsync(async cancellationToken =>
			{
				await using var transaction = await _dbContext.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);

				var campaign = await campaignRepository.GetCampaignById(id, cancellationToken);
				campaign.Status = state;

				await campaignRepository.SaveChangesAsync(cancellationToken);

				await transaction.CommitAsync(cancellationToken);
				// The DTO is built from the entity already in memory after the commit, with no
				// fresh read.
				return GetOutputCampaign(campaign, true);
			}, ct);
		}

		private async Task<CampaignOutputDto> UpsertCampaign(CampaignInputDto input, CancellationToken ct, Guid? campaignId = null)
		{
			// The stopwatch covers calculation, save and re-read, so the second log line includes
			// the time of the first.
			var sw = Stopwatch.StartNew();
			// Both tasks start before either is awaited, so they run at the same time.
			var campaignGeoFiltersTask = HandleCampaignGeoFilters(input, ct);
			var campaignMechanicsTask = campaignMechanicsCalculator.HandleCampaignMechanics(input, ct);

			// Awaiting WhenAll first lets the .Result reads below complete without blocking. If
			// either task fails, the exception is thrown here and nothing is saved.
			await Task.WhenAll(campaignMechanicsTask, campaignGeoFiltersTask);
			await campaignSaver.Save(campaignMechanicsTask.Result, campaignGeoFiltersTask.Result, input, ct, campaignId);
			_logger.LogInformation("Запись ({0}) завершена за {1}", JsonConvert.SerializeObject(input, JsonSetting.JsonSerializerSettings), sw.Elapsed);
			Campaign.Storage.Campaign campaign;
			if (campaignId == null)
			{
				// On add the new id is not known here, so the campaign is looked up by its input
				// code.
				campaign = await campaignRepository.GetCampaignByCode(input.Code, ct);
			}
			else
			{
				campaign = await campaignRepository.GetCampaignById(campaignId.Value, ct);
			}
			_logger.LogInformation("Чтение кампании по коду {Code} {1} за {2}", input.Code, JsonConvert.SerializeObject(input, JsonSetting.JsonSerializerSettings), sw.Elapsed);

			return GetOutputCampaign(campaign, true);
		}

		private async Task<ICollection<CampaignMechanics>> HandleCampaignGeoFilters(CampaignInputDto input, CancellationToken ct)
		{
			var filtersInput = MapToFilters(input);
			var mechanicsGeoObjectFilters = new ConcurrentBag<CampaignMechanics>();
			// Filters are hashed concurrently, and each continuation adds to a ConcurrentBag. The
			// returned list is therefore not in input order; the carriers are matched by mechanic
			// code.
			await Task.WhenAll(filtersInput.Select(async (filter, _) => {
				var newGeoHash = await campaignGeoFiltersCalculator.GetCampaignGeoFiltersHashes(filter);
				mechanicsGeoObjectFilters.Add(MapMechanicsGeoObjectFilter(newGeoHash, filter));
			}));
			return mechanicsGeoObjectFilters.ToList();
		}

		public async IAsyncEnumerable<Campaign.Storage.Campaign> GetCampaigns()
		{
			// The repository query is streamed without a cancellation token.
			await foreach (var campaign in campaignRepository.GetCampaigns().AsAsyncEnumerable()) {
				yield return campaign;
			}
		}

		public async Task<Campaign.Storage.Campaign?> GetCampaignByCode(string code, CancellationToken ct)
		{
			return await campaignRepository.GetCampaignByCode(code, ct);
		}

		private CampaignOutputDto GetOutputCampaign(Campaign.Storage.Campaign campaign, bool full)
		{
			return full ? CampaignStorageEntityToDto(campaign) : CampaignStorageEntityToHeadDto(campaign);
		}

		private static IEnumerable<CampaignGeoFilterInput> MapToFilters(CampaignInputDto input)
		{
			// A null MechanicsFilters gives no filters and null FilterRetailers becomes empty. The
			// Select is lazy and runs when HandleCampaignGeoFilters enumerates it.
			return (input.MechanicsFilters ?? [])
				.Select(f => new CampaignGeoFilterInput(f.MechanicCode, f.FilterGeometry, f.FilterRetailers ?? []));
		}

		// Returns a carrier of the filter rows and the hash group, joined to the stored mechanic by code in the saver.
		// Ids stay empty, so the rows are inserted as new ones.
		private static CampaignMechanics MapMechanicsGeoObjectFilter(CampaignGeoFiltersHashes hashes, CampaignGeoFilterInput filter)
		{
			// One timestamp is shared by every row created for this carrier.
			var utcNow = DateTime.UtcNow;
			// A null Geometry gives an empty geo row list. The hash group is left null when the
			// calculator returns no hash values, so no empty group is stored.
			return new CampaignMechanics
			{
				Code = filter.MechanicCode,
				FilterMechanicsGeoObjects = filter.Geometry?
					.Select(f => new FilterMechanicsGeoObject
					{
						Geometry = JsonConvert.SerializeObject(f, JsonSetting.JsonSerializerSettings),
						CreatedAt = utcNow
					})
					.ToList() ?? [],
				FilterMechanicsRetailers = filter.Retailers
					.Select(r => new FilterMechanicsRetailer
					{
						RetailersFilterType = (RetailersFilterType)r.FilterType,
						ListContent = r.ListContent,
						CreatedAt = utcNow
					})
					.ToList(),
				HashGroup = hashes.HashValues.Length == 0
					? null
					: new CampaignsHashGroup
					{
						HashValues = hashes.HashValues,
						NonFixedSizeHashValuesCount = hashes.NonFixedSizeHashValuesCount,
						CreatedAt = utcNow
					}
			};
		}

		// Null when the mechanic has no geo filter rows, so "no geo restriction" differs from an empty collection.
		private static FeatureCollection? GetFeatureCollectionFromCampaignMechanicGeometry(CampaignMechanics cm)
		{
			// The property pattern catches both a null collection and an empty one.
			if (cm.FilterMechanicsGeoObjects is not { Count: > 0 })
			{
				return null;
			}
			var featureCollection = new FeatureCollection();
			foreach (var geoObject in cm.FilterMechanicsGeoObjects)
			{
				// Each stored row holds one feature written with the same JsonSetting settings as
				// in MapMechanicsGeoObjectFilter, so it reads back as the one feature it was saved
				// from.
				featureCollection.Add(JsonConvert.DeserializeObject<IFeature>(geoObject.Geometry, JsonSetting.JsonSerializerSettings));
			}
			return featureCollection;
		}
	}
}
