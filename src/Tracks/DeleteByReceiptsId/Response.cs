/*
 * Lock flag, soft-deleted track ids, and receipts linked to those tracks.
 */
using System;
using System.Collections.Generic;

namespace Campaign.Management.Tracks.DeleteByReceiptsId;

public record Response(bool IsLocked, IReadOnlyCollection<Guid> DeletedTracksIds, IReadOnlyCollection<Guid> ReceiptsIdsToReenqueue);
