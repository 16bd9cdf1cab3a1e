// Stands in for the Retailers service's retailers group and its retailers (Platform.Retailers.Contracts.RetailersGroups.GetPage).
namespace Platform.Retailers.Contracts.RetailersGroups.GetPage;

public class RetailersGroup
{
    public Guid Id { get; set; }

    public List<Retailer> Retailers { get; set; } = [];
}

public class Retailer
{
    public Guid Id { get; set; }
}
