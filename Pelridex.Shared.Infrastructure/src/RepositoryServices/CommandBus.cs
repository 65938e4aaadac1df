using System.Collections.Concurrent;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelridex.Shared.Infrastructure.RepositoryServices;

/// <summary>
/// Hands each command to the handler type registered for its type, resolved in a scope of its own.
/// A failing handler is logged and never reaches the caller.
/// </summary>
public class CommandBus(IServiceScopeFactory scopeFactory) : ICommandBus
{
    private readonly ConcurrentDictionary<Type, Type> _handlerTypes = new();
    private readonly ILogger _logger = ApplicationLoggerFactory.CreateLogger<CommandBus>();

    public void AddCommand<T>(T command) where T : class
    {
        _ = AddCommandAsync(command);
    }

    public async Task AddCommandAsync<T>(T command) where T : class
    {
        if (!_handlerTypes.TryGetValue(typeof(T), out var handlerType))
        {
            _logger.LogWarning("No handler registered for {Command}", typeof(T).Name);
            return;
        }

        try
        {
            using var scope = scopeFactory.CreateScope();
            var handler = (ICommandHandler<T>)scope.ServiceProvider.GetRequiredService(handlerType);
            await handler.Handle(command);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handler {Handler} failed for {Command}", handlerType.Name, typeof(T).Name);
        }
    }

    public Task RegisterHandler<T>(Type commandHandlerType) where T : class
    {
        _handlerTypes[typeof(T)] = commandHandlerType;
        return Task.CompletedTask;
    }
}
