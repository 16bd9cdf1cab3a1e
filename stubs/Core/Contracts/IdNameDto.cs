// Stands in for the maker's framework Core.Contracts.Http.IdNameDto.
namespace Core.Contracts.Http;

public class IdNameDto
{
    public Guid Id { get; set; }

    public string? Name { get; set; }
}
