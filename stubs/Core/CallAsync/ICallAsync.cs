// Stands in for the maker's framework Core.CallAsync.ICallAsync: queues a request to run later.
using MediatR;

namespace Core.CallAsync;

public interface ICallAsync
{
    Task RunAsync<TRequest>(TRequest request, CancellationToken ct = default) where TRequest : IBaseRequest;
}
