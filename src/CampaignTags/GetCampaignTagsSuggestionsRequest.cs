/*
 * Describes a tag suggestion query: a name prefix, a page and page size, and a choice of sort
 * field and direction. It turns those into an ordering over CampaignTag rows. Page size is limited
 * to between 1 and 1000 and defaults to 10.
 */
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;

namespace Campaign.Management.CampaignTags;

/// <summary>
/// Запрос на получение списка тэгов.
/// </summary>
public class GetCampaignTagsSuggestionsRequest : IPagingOptions, IQueryableSortOptions<CampaignTag, GetCampaignTagsSuggestionsRequest.TagSortType>
{
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 1000;
    uint IPagingOptions.DefaultPageCount => 10;

    public string Name { get; set; }

    /// <summary>
    /// Номер страницы.
    /// </summary>
    public uint Page { get; set; }

    /// <summary>
    /// Элементов на странице.
    /// </summary>
    public uint? PageCount { get; set; }

    /// <inheritdoc />
    public IOrderedQueryable<CampaignTag> SortQueryable(IQueryable<CampaignTag> source)
    {
        // SortBy defaults to Name because Name is the enum's zero value. Name falls back to
        // default(SortOptionsDirection) when no direction is given, while CreatedAt falls back to
        // Desc. Any other numeric value cast to TagSortType throws ArgumentOutOfRangeException.
        return SortBy switch
        {
            TagSortType.Name => source.OrderByWithOrderDirection(x => x.Name, SortDirection ?? default),
            TagSortType.CreatedAt =>
                source.OrderByWithOrderDirection(x => x.CreatedAt, SortDirection ?? SortOptionsDirection.Desc),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public TagSortType SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    public enum TagSortType
    {
        Name,
        CreatedAt
    }
}
