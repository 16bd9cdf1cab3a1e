// Stands in for the maker's deferred call service: runs the request in the background, in its own DI scope, through IMediator.
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Core.CallAsync;

public class BackgroundCallAsync : ICallAsync
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BackgroundCallAsync> _logger;

    public BackgroundCallAsync(IServiceScopeFactory scopeFactory, ILogger<BackgroundCallAsync> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns once the request is queued; it runs after the caller's scope, so the caller's token is not passed on.
    /// </summary>
    public Task RunAsync<TRequest>(TRequest request, CancellationToken ct = default) where TRequest : IBaseRequest
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Deferred {RequestType} failed", typeof(TRequest).Name);
            }
        });
        return Task.CompletedTask;
    }
}
