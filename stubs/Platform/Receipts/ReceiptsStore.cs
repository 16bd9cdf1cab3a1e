// Stands in for the Receipts service's storage: the receipts by id, in memory. Filled from the configuration section
// "Receipts" (a list of { Id, CreatedAt, Total, FiscalDocumentNumber, FiscalDriveNumber, FiscalSign, OperationType })
// and, in tests, through DI (Receipts).
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Platform.Receipts.Primitives.Documents;

namespace Platform.Receipts;

public sealed class ReceiptsStore
{
    public ReceiptsStore(IConfiguration configuration)
    {
        foreach (var settings in configuration.GetSection("Receipts").Get<List<ReceiptSettings>>() ?? [])
            Receipts[settings.Id] = settings.ToReceipt();
    }

    public ConcurrentDictionary<Guid, Receipt> Receipts { get; } = new();

    private sealed class ReceiptSettings
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public long Total { get; set; }
        public long? FiscalDocumentNumber { get; set; }
        public string? FiscalDriveNumber { get; set; }
        public long? FiscalSign { get; set; }
        public int? OperationType { get; set; }

        // Each property is boxed as its own type, so a reader casts it back exactly.
        public Receipt ToReceipt()
        {
            var properties = new Dictionary<string, object?>();
            if (FiscalDocumentNumber.HasValue) properties[PropertyNames.RussianFns.FiscalDocumentNumber] = FiscalDocumentNumber.Value;
            if (FiscalDriveNumber != null) properties[PropertyNames.RussianFns.FiscalDriveNumber] = FiscalDriveNumber;
            if (FiscalSign.HasValue) properties[PropertyNames.RussianFns.FiscalSign] = FiscalSign.Value;
            if (OperationType.HasValue) properties[PropertyNames.RussianFns.OperationType] = OperationType.Value;
            return new Receipt { Id = Id, CreatedAt = CreatedAt, Total = Total, Properties = properties };
        }
    }
}
