/*
 * Carries the page, optional page size and currency name prefix used by CurrencyRetriever.
 */
using Core.Contracts.Http;

namespace Campaign.Management.Currency;

public class GetCurrencyPageRequest : IPagingOptions
{
    uint IPagingOptions.MinPageCount { get; }
    uint IPagingOptions.MaxPageCount { get; }
    uint IPagingOptions.DefaultPageCount { get; }
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public string Name { get; set; }
}
