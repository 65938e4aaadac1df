/*
 * Declares a disposable source of read-only repositories, looked up generically or by runtime
 * Type.
 */
using System;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IReadOnlyRepositoryServicesFactory : IDisposable
{
    IReadOnlyRepositoryService<T> GetRepositoryService<T>() where T : class;

    object GetRepositoryService(Type entityType);
}
