namespace Campaign.Management.Retailers;

/// <summary>
/// Same names and numbers as Campaign.Storage.RetailersFilterType: the two are cast into each other by number.
/// </summary>
public enum RetailersFilterTypeDto
{
    Include = 0,
    Exclude = 1,
    NetworkInclude = 2,
    NetworkExclude = 3,
    TaxpayerInclude = 4,
    TaxpayerExclude = 5,
    ObjectInclude = 6,
    ObjectExclude = 7
}
