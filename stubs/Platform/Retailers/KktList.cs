// Stands in for the Retailers service's KKT list (Platform.Retailers.Internal.Client.KktList).
namespace Platform.Retailers.Internal.Client;

public class KktList
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";
}
