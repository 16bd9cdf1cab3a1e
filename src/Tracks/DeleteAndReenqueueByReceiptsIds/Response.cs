/*
 * Batch outcome: receipts requested, receipts processed while unlocked, and those skipped as
 * locked.
 */
using System;
using System.Collections.Generic;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsIds;

public record Response(int TotalCount, int AffectedCount, List<Guid> LockedReceiptsIds);
