namespace Campaign.Storage;

/// <summary>
/// A row of the Publishers table (the Publishers service's storage reads the same table).
/// </summary>
public class Publisher
{
    public Guid Id { get; set; }
    public DateTime? DeletedAt { get; set; }
}
