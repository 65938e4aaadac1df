/*
 * Routes log traffic two ways: commands to be stored go to LogCommandHandlers, and published
 * entries and failure reports are posted to the log endpoint under Settings.API_URI. Each call
 * opens its own DI scope, so the long-lived bus can use scoped services, which are disposed when
 * that call ends.
 */
using Meltelix.Core.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Pelridex.Shared.Infrastructure.CommandHandlers;
using Pelridex.Shared.Infrastructure.Commands;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;

namespace Pelridex.Shared.Infrastructure.RepositoryServices;

/// <summary>
/// Stores log commands through LogCommandHandlers and sends published entries to the log server
/// (Settings.API_URI, "Global/Log").
/// </summary>
public class LogCommandBus(IServiceScopeFactory scopeFactory) : ILogCommandBus
{
    private const string LogPath = "Global/Log";

    public async Task AddLogCommandAsync(AddLogCommand command)
    {
        using var scope = scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<LogCommandHandlers>().Handle(command);
    }

    public void Publish(ExceptionNotificationMessage message)
    {
        AsyncHelper.RunSync(() => SendAsync(message));
    }

    public Task PublishAsync(StandardCommandParameters parameters) => SendAsync(parameters);

    private async Task SendAsync(object value)
    {
        using var scope = scopeFactory.CreateScope();
        var httpRequest = scope.ServiceProvider.GetRequiredService<IHttpRequestFactory>();
        using var response = await httpRequest.PostAsync(httpRequest.GetUri(Settings.API_URI, LogPath), value);
        // A non-success status throws HttpRequestException, so a rejected post fails the caller of
        // Publish or PublishAsync.
        response.EnsureSuccessStatusCode();
    }
}
