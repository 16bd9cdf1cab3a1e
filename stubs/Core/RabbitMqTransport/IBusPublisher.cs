// Stands in for the maker's framework Core.RabbitMqTransport.IBusPublisher<T> (publishes an event to the message broker).
namespace Core.RabbitMqTransport;

public interface IBusPublisher<in T>
{
    Task Publish(T message);
}
