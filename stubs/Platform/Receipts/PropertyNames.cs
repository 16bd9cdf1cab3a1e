// Stands in for the Receipts service's property keys (Platform.Receipts.Primitives.Documents.PropertyNames).
namespace Platform.Receipts.Primitives.Documents;

public static class PropertyNames
{
    /// <summary>
    /// Fiscal attributes of a Russian receipt. Values: FiscalDocumentNumber long, FiscalDriveNumber string,
    /// FiscalSign long, OperationType int.
    /// </summary>
    public static class RussianFns
    {
        public const string FiscalDocumentNumber = "RussianFns.FiscalDocumentNumber";
        public const string FiscalDriveNumber = "RussianFns.FiscalDriveNumber";
        public const string FiscalSign = "RussianFns.FiscalSign";
        public const string OperationType = "RussianFns.OperationType";
    }
}
