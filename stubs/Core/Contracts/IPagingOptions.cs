// Stands in for the maker's framework Core.Contracts.Http.IPagingOptions: a zero-based page and its size limits.
namespace Core.Contracts.Http;

public interface IPagingOptions
{
    uint MinPageCount { get; }

    uint MaxPageCount { get; }

    uint DefaultPageCount { get; }

    uint Page { get; }

    uint? PageCount { get; }
}
