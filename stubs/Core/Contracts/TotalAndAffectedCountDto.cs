// Stands in for the maker's framework Core.Contracts.Http.TotalAndAffectedCountDto.
namespace Core.Contracts.Http;

public class TotalAndAffectedCountDto
{
    public TotalAndAffectedCountDto()
    {
    }

    public TotalAndAffectedCountDto(int affectedCount, int totalCount)
    {
        AffectedCount = (uint)affectedCount;
        TotalCount = (uint)totalCount;
    }

    public uint TotalCount { get; set; }

    public uint AffectedCount { get; set; }
}
