// Stands in for the Retailers service's store of retailers groups: filled from configuration ("Retailers:Groups").
namespace Platform.Retailers.Contracts.RetailersGroups.GetPage;

public class RetailersGroupsData
{
    public RetailersGroupsData(List<RetailersGroup> groups) => Groups = groups;

    public List<RetailersGroup> Groups { get; }
}
