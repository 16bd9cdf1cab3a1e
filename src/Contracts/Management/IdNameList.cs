/*
 * Wraps id-name pairs in an Items list that starts empty, not null.
 */
namespace Campaign.Management.Contracts;

public class IdNameList
{
    public IReadOnlyList<IdNameDto> Items { get; set; } = [];
}
