/*
 * Positional record returning campaign and receipt counts plus locked receipt IDs.
 */
using System;
using System.Collections.Generic;

namespace Campaign.Management.Tracks.DeleteAndReenquequeByCampaignsIds;

public record Response(int CampaignsReceivedCount, int TotalReceiptsFound, int AffectedReceiptsCount, List<Guid> LockedReceiptsIds);
