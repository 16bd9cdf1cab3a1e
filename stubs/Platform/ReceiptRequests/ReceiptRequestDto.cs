// Stands in for the Receipt Requests service's request record (Platform.ReceiptRequests.App.Client): one request that
// submitted a receipt, and who made it.
namespace Platform.ReceiptRequests.App.Client;

public sealed class ReceiptRequestDto
{
    public Guid Id { get; set; }
    public Guid ReceiptId { get; set; }
    public Guid PublisherId { get; set; }
    public string? PublisherCustomerId { get; set; }
    public DateTime CreatedAt { get; set; }
}
