/*
 * The currency retrieval contract; it declares no members.
 */
namespace Campaign.Management.Currency;

public interface ICurrencyRetriever
{
}
