/*
 * Declares asynchronous members that register object pools under an optional string key and return
 * a pool or one object, or take an object back.
 */
using System;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.ObjectPool;

public interface IObjectPoolFactory
{
    Task<IObjectPool<T>> AddPoolFactoryIfNotExistAsync<T>(Func<Task<T>> objectCreatorFactoryMethod,
        string poolContainerKey = null, int poolSize = 5);

    /// <summary>
    /// Here the creator method receives param, typed TP1.
    /// </summary>
    Task<IObjectPool<T>> AddPoolFactoryIfNotExistAsync<TP1, T>(Func<TP1, Task<T>> objectCreatorFactoryMethod,
        TP1 param,
        string poolContainerKey = null, int poolSize = 5);

    Task<IObjectPool<T>> GetObjectPoolAsync<T>(string poolContainerKey = null);
    Task ReleaseObjectAsync<T>(T instance, string poolContainerKey = null);
    Task<T> GetObjectAsync<T>(string poolContainerKey = null);
}
