using System.Threading.Tasks;
using Pelridex.Shared.Infrastructure.Commands;

namespace Pelridex.Shared.Infrastructure.RepositoryServices;

public interface ILogCommandBus
{
    /// <summary>
    /// This is the only way log entries go out, as AddLogCommand objects.
    /// </summary>
    Task AddLogCommandAsync(AddLogCommand command);
}
