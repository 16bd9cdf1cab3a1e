// Stands in for the Receipts service answering GetById: the receipt from ReceiptsStore; an unknown id throws
// NotFoundException.
using Core.Exceptions;
using MediatR;
using Platform.Receipts.Contracts.Universal.GetById;
using Platform.Receipts.Primitives.Documents;

namespace Platform.Receipts;

public sealed class GetByIdQueryHandler(ReceiptsStore store) : IRequestHandler<Query, Receipt>
{
    public Task<Receipt> Handle(Query request, CancellationToken cancellationToken)
    {
        return store.Receipts.TryGetValue(request.ReceiptId, out var receipt)
            ? Task.FromResult(receipt)
            : throw new NotFoundException($"Receipt {request.ReceiptId} not found.");
    }
}
