namespace Campaign.Contracts;

/// <summary>
/// The brand and tag criteria of a facet group; each group must select something.
/// </summary>
public class FacetCriteria
{
    public IReadOnlyCollection<CriteriaGroup>? CriteriaGroups { get; set; }

    public class CriteriaGroup
    {
        public IReadOnlyCollection<string>? BrandNames { get; set; }
        public IReadOnlyCollection<string>? IncludeTags { get; set; }
        public IReadOnlyCollection<string>? ExcludeTags { get; set; }
    }
}
