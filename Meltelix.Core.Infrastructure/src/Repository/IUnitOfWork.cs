/*
 * Combines repository lookup with disposal and synchronous or asynchronous SaveChanges.
 */
using System;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IUnitOfWork : IRepositoryServicesFactory, IDisposable
{
    void SaveChanges();
    Task SaveChangesAsync();
}
