/*
 * Filter kinds in include and exclude pairs: each even value includes, each odd value excludes.
 */
namespace Campaign.Storage;

public enum RetailersFilterType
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
