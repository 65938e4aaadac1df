/*
 * Accepts reference-type commands synchronously or asynchronously and registers handler types per
 * command type.
 */
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure.RepositoryServices
{
    public interface ICommandBus
    {
        void AddCommand<T>(T command) where T : class;
        Task AddCommandAsync<T>(T command) where T : class;
        Task RegisterHandler<T>(System.Type commandHandlerType) where T : class;
    }
}
