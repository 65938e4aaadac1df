/*
 * Declares a generic pool contract with two asynchronous take methods, synchronous release and
 * recycle, instance counts and resizing.
 */
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.ObjectPool;

public interface IObjectPool<T>
{
    Task<T> TakeOneAsync();
    Task<T> TakeFreeOneAsync();
    void Release(T item);
    void RecycleAll();
    int ActiveInstances { get; }
    int PoolSize { get; }
    void ChangePoolSize(int poolSize);
}
