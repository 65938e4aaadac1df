using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure.RepositoryServices
{
    /// <summary>
    /// The in modifier lets a handler for a base command type also accept derived commands.
    /// </summary>
    public interface ICommandHandler<in T> where T : class
    {
        /// <summary>
        /// Handles a command
        /// </summary>
        /// <param name="command">The command</param>
        Task Handle(T command);
    }
}
