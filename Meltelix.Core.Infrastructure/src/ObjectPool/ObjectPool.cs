/*
 * Pool of reusable T objects, made by a synchronous or an asynchronous factory and kept idle in a
 * ConcurrentBag. TakeOneAsync hands out an idle object or creates a new one. Release puts an
 * object back while fewer than PoolSize objects are idle, and disposes it otherwise. The active
 * count rises on each creation and falls only when Release disposes an object, so idle objects
 * stay counted.
 */
using System;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading;

namespace Meltelix.Core.Infrastructure.ObjectPool
{
	public class ObjectPool<T> : IObjectPool<T>
	{
		private readonly Func<T> _objectCreatorFactoryMethod;
		private readonly Func<Task<T>> _objectCreatorFactoryMethodTask;

		private readonly string _poolContainerKey;
		private int _poolSize;

		private readonly ConcurrentBag<T> _objectContainer;
		private int _additionalInstances;
		private int _activeInstances;
		private readonly object _poolSizeLock = new object();
		private readonly ILogger _logger;

		public ObjectPool(Func<T> objectCreatorFactoryMethod, string poolContainerKey = null, int poolSize = 5)
			: this(poolContainerKey, poolSize)
		{
			_objectCreatorFactoryMethod = objectCreatorFactoryMethod ?? throw new ArgumentNullException(nameof(objectCreatorFactoryMethod));
		}

		public ObjectPool(Func<Task<T>> objectCreatorFactoryMethodTask, string poolContainerKey = null, int poolSize = 5)
			: this(poolContainerKey, poolSize)
		{
			_objectCreatorFactoryMethodTask = objectCreatorFactoryMethodTask ?? throw new ArgumentNullException(nameof(objectCreatorFactoryMethodTask));
		}

		/// <summary>
		/// This cap limits automatic growth only; ChangePoolSize accepts any size of 5 or more.
		/// </summary>
		private readonly int _maxPoolSize = 25;

		private ObjectPool(string poolContainerKey, int poolSize)
		{
			// Sizes under 5 are raised to 5, so a request for 2 gives 5.
			_poolSize = Math.Max(poolSize, 5);
			_poolContainerKey = poolContainerKey;

			_objectContainer = new ConcurrentBag<T>();
			_logger = ApplicationLoggerFactory.CreateLogger("ObjectPool");
		}

		public int ActiveInstances => _activeInstances;
		public int PoolSize => _poolSize;

		public void ChangePoolSize(int poolSize)
		{
			_poolSize = Math.Max(poolSize, 5);
		}

		public async Task<T> TakeOneAsync()
		{
			T t;
			if (_objectContainer.TryTake(out t))
				return t;

			// Each public constructor sets exactly one factory and rejects null, so t is assigned
			// here.
			if (_objectCreatorFactoryMethodTask != null)
				t = await _objectCreatorFactoryMethodTask();
			else if (_objectCreatorFactoryMethod != null)
				t = _objectCreatorFactoryMethod();

			Interlocked.Increment(ref _activeInstances);
			AdjustPoolSize();
			return t;
		}

		private void AdjustPoolSize()
		{
			lock (_poolSizeLock)
			{
				// With a size of 5, creations 5, 6 and 7 each find ActiveInstances at or above the
				// size. The third of them raises the size to 6 and resets the counter.
				if (ActiveInstances >= _poolSize)
					_additionalInstances++;

				if (_additionalInstances >= 3 && _poolSize < _maxPoolSize)
				{
					_poolSize++;
					_additionalInstances = 0;
					_logger.LogInformation($"Object pool size increased for {_poolContainerKey} to {_poolSize}");
				}
			}
		}

		public async Task<T> TakeFreeOneAsync()
		{
			T t;
			if (_objectContainer.TryTake(out t))
				return t;

			// Returns default(T) instead of creating an object once the active objects reach
			// PoolSize.
			return ActiveInstances < _poolSize
				? await TakeOneAsync()
				: default(T);
		}

		public void Release(T item)
		{
			if (_objectContainer.Count < _poolSize)
			{
				_objectContainer.Add(item);
				return;
			}

			// Only discarded objects leave the active count.
			Interlocked.Decrement(ref _activeInstances);

			if (item is IDisposable disposableItem)
				disposableItem.Dispose();
		}

		public void RecycleAll()
		{
			foreach (var item in _objectContainer)
			{
				if (item is IDisposable disposableItem)
					disposableItem.Dispose();
			}

			_objectContainer.Clear();
			// After this reset, objects still held by callers are no longer counted.
			Interlocked.Exchange(ref _activeInstances, 0);
		}
	}
}
