using System.Threading.Tasks;
using Pelridex.Shared.Infrastructure.Commands;

namespace Pelridex.Shared.Infrastructure.RepositoryServices;

public interface ILogCommandBus
{
    /// <summary>
    /// Stores a log entry, given as an AddLogCommand.
    /// </summary>
    Task AddLogCommandAsync(AddLogCommand command);

    /// <summary>
    /// Sends a log entry to the log server; throws when it is not accepted.
    /// </summary>
    void Publish(ExceptionNotificationMessage message);

    /// <summary>
    /// Sends a failure report to the log server.
    /// </summary>
    Task PublishAsync(StandardCommandParameters parameters);
}
