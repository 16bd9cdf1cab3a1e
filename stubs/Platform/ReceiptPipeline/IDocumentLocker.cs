// Stands in for the receipt pipeline's document locks (Platform.ReceiptPipeline.Locking).
namespace Platform.ReceiptPipeline.Locking;

public interface IDocumentLocker
{
    Task<bool> IsDocumentLocked(Guid documentId);
}
