// Stands in for the maker's framework Core.Contracts.Receipt.Receipt (a receipt document; no member is read here).
namespace Core.Contracts.Receipt;

public class Receipt
{
}
