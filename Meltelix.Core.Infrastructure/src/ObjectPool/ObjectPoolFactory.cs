/*
 * Registry of object pools keyed by name, with the simple name of T as the default key. Each key
 * maps to a Lazy task, so concurrent first requests for a key build a single pool even if GetOrAdd
 * runs its factory twice. Only AddPoolFactoryIfNotExistAsync creates pools; the get and release
 * methods throw NotFoundException for unknown keys.
 */
using System;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Exceptions;
using System.Collections.Concurrent;

namespace Meltelix.Core.Infrastructure.ObjectPool
{
	public class ObjectPoolFactory : IObjectPoolFactory
	{
		private readonly ConcurrentDictionary<string, Lazy<Task<object>>> _poolFactory;

		public ObjectPoolFactory()
		{
			_poolFactory = new ConcurrentDictionary<string, Lazy<Task<object>>>();
		}

		private string GetOrGeneratePoolKey<T>(string poolContainerKey)
		{
			// Types that share a simple name in different namespaces get the same key.
			return !string.IsNullOrWhiteSpace(poolContainerKey) ? poolContainerKey : typeof(T).Name;
		}

		private async Task<IObjectPool<T>> GetOrCreatePoolAsync<T>(string poolKey, Func<Task<IObjectPool<T>>> createPoolFactoryMethod, int poolSize)
		{
			var poolFactoryLazy = _poolFactory.GetOrAdd(poolKey, _ => new Lazy<Task<object>>(async () => await createPoolFactoryMethod()));
			var objectPool = (IObjectPool<T>)await poolFactoryLazy.Value;

			// A later registration can only enlarge an existing pool, and its creator method is
			// ignored.
			if (poolSize > objectPool.PoolSize)
				objectPool.ChangePoolSize(poolSize);

			return objectPool;
		}

		public async Task<IObjectPool<T>> AddPoolFactoryIfNotExistAsync<T>(Func<Task<T>> objectCreatorFactoryMethod, string poolContainerKey = null, int poolSize = 5)
		{
			var poolKey = GetOrGeneratePoolKey<T>(poolContainerKey);

			// A null creator makes this task faulted, and the fault stays stored under the key for
			// later calls.
			return await GetOrCreatePoolAsync<T>(poolKey, async () => new ObjectPool<T>(objectCreatorFactoryMethod, poolKey, poolSize), poolSize);
		}

		public async Task<IObjectPool<T>> AddPoolFactoryIfNotExistAsync<TP1, T>(Func<TP1, Task<T>> objectCreatorFactoryMethod, TP1 param, string poolContainerKey = null, int poolSize = 5)
		{
			// The argument is captured once, so every object the pool creates receives the same
			// param.
			return await AddPoolFactoryIfNotExistAsync(() => objectCreatorFactoryMethod(param), poolContainerKey, poolSize);
		}

		public async Task<IObjectPool<T>> GetObjectPoolAsync<T>(string poolContainerKey = null)
		{
			var poolKey = GetOrGeneratePoolKey<T>(poolContainerKey);

			if (_poolFactory.TryGetValue(poolKey, out var poolFactoryTask))
				return (IObjectPool<T>)await poolFactoryTask.Value;

			throw new NotFoundException("No object pool found with the key " + poolKey);
		}

		public async Task ReleaseObjectAsync<T>(T instance, string poolContainerKey = null)
		{
			// Because the key comes from T's name, a release must use the same T or explicit key
			// as the registration.
			var poolKey = GetOrGeneratePoolKey<T>(poolContainerKey);

			if (_poolFactory.TryGetValue(poolKey, out var poolFactoryTask))
				((IObjectPool<T>)await poolFactoryTask.Value).Release(instance);
			else
				throw new NotFoundException("Could not release the object from pool. No object pool found with the key " + poolKey);
		}

		public async Task<T> GetObjectAsync<T>(string poolContainerKey = null)
		{
			var poolKey = GetOrGeneratePoolKey<T>(poolContainerKey);

			// Always takes or creates an object and never returns default, unlike
			// TakeFreeOneAsync.
			if (_poolFactory.TryGetValue(poolKey, out var poolFactoryTask))
				return await ((IObjectPool<T>)await poolFactoryTask.Value).TakeOneAsync();

			throw new NotFoundException("No object pool found with the key " + poolKey);
		}
	}
}
