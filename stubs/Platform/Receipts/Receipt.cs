// Stands in for the Receipts service's universal receipt (Platform.Receipts.Primitives.Documents.Receipt): the fields
// and properties the callers read. Properties hold values boxed as the callers cast them (see PropertyNames).
namespace Platform.Receipts.Primitives.Documents;

public sealed class Receipt
{
    public Guid Id { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// In minor units.
    /// </summary>
    public long Total { get; init; }

    public IReadOnlyDictionary<string, object?> Properties { get; init; } = new Dictionary<string, object?>();
}
