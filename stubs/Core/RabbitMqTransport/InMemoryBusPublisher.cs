// Stands in for the maker's RabbitMQ publisher: keeps and logs every published event instead of sending it to a broker.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Core.RabbitMqTransport;

public class InMemoryBusPublisher<T> : IBusPublisher<T>
{
    private readonly ILogger<InMemoryBusPublisher<T>> _logger;

    public InMemoryBusPublisher(ILogger<InMemoryBusPublisher<T>> logger) => _logger = logger;

    public ConcurrentQueue<T> Published { get; } = new();

    public Task Publish(T message)
    {
        Published.Enqueue(message);
        _logger.LogInformation("Published {EventType}: {Event}", typeof(T).Name, JsonConvert.SerializeObject(message));
        return Task.CompletedTask;
    }
}
