namespace Campaign.Management.Currency;

public interface ICurrencyRetriever
{
    Task<PageableReadOnlyCollection<IdNameDto>> Get(GetCurrencyPageRequest request);
}
