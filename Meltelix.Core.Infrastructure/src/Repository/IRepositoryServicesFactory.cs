/*
 * Declares lookup of writable repositories, either generically by T or by runtime Type.
 */
using System;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IRepositoryServicesFactory
{
    IRepositoryService<T> GetRepositoryService<T>() where T : class;
    object GetRepositoryService(Type entityType);
}
