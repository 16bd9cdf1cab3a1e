// Stands in for the Recalculator's per-request answer (Platform.ReceiptRequestRecalculator.Contracts).
namespace Platform.ReceiptRequestRecalculator.Contracts;

public sealed record RecalculationResponse(Guid RequestId, bool IsAccepted, string? Error);
