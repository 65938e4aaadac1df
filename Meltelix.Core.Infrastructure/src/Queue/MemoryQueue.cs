/*
 * Named in-process work queue that runs a delegate once for each enqueued argument array. The
 * constructor starts between 1 and 16 background tasks and registers the instance in a static
 * dictionary under its name. Each task dequeues an array, invokes the delegate with its elements,
 * and awaits the result if it is a Task. DequeueMultiple lets callers take items directly,
 * competing with those tasks. Dispose cancels the tasks, waits for them, and drops the registry
 * entry, after which Enqueue throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace Meltelix.Core.Infrastructure.Queue
{
    public class MemoryQueue : IDisposable
    {
        // Static dictionary holding all MemoryQueue instances, keyed by queue name
        private static readonly ConcurrentDictionary<string, MemoryQueue> MemoryQueues = new ConcurrentDictionary<string, MemoryQueue>();

        /// <summary>
        /// Invoked through DynamicInvoke, so each array's elements must match the delegate's
        /// parameters in count and type.
        /// </summary>
        private readonly Delegate _processor;
        /// <summary>
        /// Counts only waiting items; an item a worker has dequeued and is still running is not
        /// included.
        /// </summary>
        public int ItemsInQueue => _queue.Count;
        private readonly List<Task> _threads;

        private readonly ConcurrentQueue<object[]> _queue;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ILogger _logger;
        private bool _disposed;

        public MemoryQueue(string queueName, Delegate processor, int numberOfThreads = 1)
        {
            // Names are unique while a queue is registered; a disposed queue frees its name.
            if (MemoryQueues.ContainsKey(queueName))
            {
                throw new InvalidOperationException($"Queue with the name {queueName} already exists");
            }

            _processor = processor ?? throw new ArgumentNullException(nameof(processor));
            _queue = new ConcurrentQueue<object[]>();
            _threads = new List<Task>();
            _cancellationTokenSource = new CancellationTokenSource();
            _logger = ApplicationLoggerFactory.CreateLogger<MemoryQueue>();

            _logger.LogTrace("MemoryQueue created");
            // Create a thread pool with the specified number of threads
            CreateThreadPool(int.Clamp(numberOfThreads, 1, 16));
            MemoryQueues[queueName] = this;
        }

        // Static method to create a queue if it does not exist
        public static MemoryQueue CreateQueueIfNotExist(string queueName, Delegate processor, int numberOfThreads = 1)
        {
            // The lock keeps two callers from building two queues for one new name.
            lock (MemoryQueues)
            {
                // The constructor registers the new instance itself, so GetOrAdd then finds the
                // key present and returns that same instance.
                return MemoryQueues.GetOrAdd(queueName, _ => new MemoryQueue(queueName, processor, numberOfThreads));
            }
        }

        /// <summary>
        /// A count of -1 drains the queue; any other count of zero or below returns an empty list.
        /// Items taken here never reach the delegate.
        /// </summary>
        public List<object[]> DequeueMultiple(int numberOfItems = -1)
        {
            List<object[]> items = new List<object[]>();
            while (numberOfItems == -1 || items.Count < numberOfItems)
            {
                if (!_queue.TryDequeue(out var item))
                {
                    break;
                }

                // Null entries come from Enqueue(null); they are dropped and do not count toward
                // the requested number.
                if (item != null)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        public void Enqueue(params object[] args)
        {
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                throw new ObjectDisposedException(nameof(MemoryQueue), "Cannot enqueue items after disposal.");
            }

            // The array is stored as given and later becomes one invocation's argument list.
            _queue.Enqueue(args);
        }

        private void CreateThreadPool(int threadCount)
        {
            for (int i = 0; i < threadCount; i++)
            {
                var thread = Task.Run(() => Processor(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
                _threads.Add(thread);
            }
        }

        private async Task Processor(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Empty queues are polled with a 1 ms delay instead of blocking.
                    if (_queue.TryDequeue(out var args))
                    {
                        // Awaiting a returned Task means each worker handles one item at a time;
                        // any other return value is ignored.
                        if (_processor.DynamicInvoke(args) is Task task)
                        {
                            await task.ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // If the queue is empty, wait for a short period before checking again
                        await Task.Delay(1, token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation requested, exit the loop
                    break;
                }
                catch (Exception ex)
                {
                    // Log the exception
                    _logger.LogError(ex, "Error in MemoryQueue processor.");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. Items still queued at cancellation
            // are left unprocessed.
            if (disposing && !_disposed)
            {
                _disposed = true;
                // Cancel first so workers leave their loops, then WaitAll lets in-flight items
                // finish before the token source is disposed. A worker that had not started yet
                // ends as canceled.
                _cancellationTokenSource.Cancel();
                try
                {
                    Task.WaitAll(_threads.ToArray());
                }
                catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
                {
                }
                _cancellationTokenSource.Dispose();
                _threads.Clear();
                // The name is not kept in a field, so the registry is searched for this instance
                // to find its key.
                MemoryQueues.TryRemove(MemoryQueues.Keys.FirstOrDefault(k => MemoryQueues[k] == this), out _);
            }
        }
    }

}
