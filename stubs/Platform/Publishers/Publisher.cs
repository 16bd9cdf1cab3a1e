// Stands in for the Publishers service's publisher entity (Platform.Publishers.Storage.Publisher), a row of table "Publishers".
namespace Platform.Publishers.Storage;

public class Publisher
{
    public Guid Id { get; set; }

    public DateTime? DeletedAt { get; set; }
}
