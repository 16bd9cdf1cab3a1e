// Stands in for the Receipts service's request for one receipt (Platform.Receipts.Contracts.Universal.GetById).
using MediatR;
using Platform.Receipts.Primitives.Documents;

namespace Platform.Receipts.Contracts.Universal.GetById;

public sealed record Query(Guid ReceiptId) : IRequest<Receipt>;
