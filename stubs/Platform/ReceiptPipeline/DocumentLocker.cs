// Stands in for the receipt pipeline's document locks (Platform.ReceiptPipeline.Locking): a document is locked while
// its id is in LockedDocumentIds, filled from the configuration section "Locking:LockedDocumentIds" (a list of ids) and,
// in tests, through DI.
using Microsoft.Extensions.Configuration;

namespace Platform.ReceiptPipeline.Locking;

public sealed class DocumentLocker(IConfiguration configuration) : IDocumentLocker
{
    public HashSet<Guid> LockedDocumentIds { get; } = [..configuration.GetSection("Locking:LockedDocumentIds").Get<List<Guid>>() ?? []];

    public Task<bool> IsDocumentLocked(Guid documentId)
    {
        return Task.FromResult(LockedDocumentIds.Contains(documentId));
    }
}
