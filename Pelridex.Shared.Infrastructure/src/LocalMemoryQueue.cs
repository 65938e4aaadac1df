/*
 * Runs a named, in-process work queue. Callers add argument arrays with Enqueue, and between one
 * and 24 background workers take them in FIFO order and pass each array as the arguments of a
 * single processor delegate. A static registry maps each name to its live queue: the constructor
 * refuses a name that is already registered, and Dispose removes the entry. Dispose cancels the
 * shared token, which stops the workers and makes Enqueue throw, then waits for the workers before
 * cleaning up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace Pelridex.Shared.Infrastructure
{
    public class LocalMemoryQueue : IDisposable
    {
        /// <summary>
        /// Keys are queue names. Entries are added by the constructor and removed by Dispose, so a
        /// name can be reused only after its queue is disposed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LocalMemoryQueue> AllLocalQueues = new();
        private readonly List<Task> _allTasks;
        /// <summary>
        /// Each entry is the argument array of one Enqueue call, which is later passed whole to the
        /// processor.
        /// </summary>
        private readonly ConcurrentQueue<object[]> _itemQueue;
        /// <summary>
        /// The delegate is invoked late-bound, so its parameter list must match the enqueued arrays
        /// in count and type; a mismatch throws on the worker and is logged like any other
        /// processor error.
        /// </summary>
        private readonly Delegate _processor;
        /// <summary>
        /// One token is shared by all workers: cancelling it ends their loops, and Enqueue checks
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        private readonly ILogger _logger;
        private bool _disposed;

        public LocalMemoryQueue(string queueName, Delegate processor, int numberOfThreads = 1)
        {
            if (AllLocalQueues.ContainsKey(queueName))
                throw new InvalidOperationException($"Attempt to create new Queue '{queueName}' while " +
                                                    "it already exists. Please use the static CreateQueueIfNotExist?() method first.");

            _processor = processor ?? throw new ArgumentNullException(nameof(processor));
            AllLocalQueues[queueName] = this;
            _tokenSource = new CancellationTokenSource();
            // Out-of-range counts are clamped, not rejected: 0 gives one worker and 30 gives 24.
            numberOfThreads = Math.Clamp(numberOfThreads, 1, 24);
            _itemQueue = new ConcurrentQueue<object[]>();
            _allTasks = new List<Task>();
            _logger = ApplicationLoggerFactory.CreateLogger<LocalMemoryQueue>();
            _logger.LogTrace("Queue created");

            StartThreads(numberOfThreads);
        }

        public static LocalMemoryQueue CreateQueueIfNotExist(string queueName, Delegate processor,
            int numberOfThreads = 1)
        {
            // For a name already registered, GetOrAdd returns the existing queue, and the
            // processor and thread count passed here are not applied. The lock keeps two callers
            // from building two queues for one new name.
            lock (AllLocalQueues)
            {
                return AllLocalQueues.GetOrAdd(queueName,
                    _ => new LocalMemoryQueue(queueName, processor, numberOfThreads));
            }
        }

        public int ItemsInQueue => _itemQueue.Count;

        /// <summary>
        /// Takes items straight off the queue, so they never reach the processor and compete with
        /// the workers. With -1 the queue is drained; with 3 and five items queued, three are
        /// returned and two stay. Zero or any other negative value returns an empty list. Null
        /// entries are dropped and do not count toward the limit.
        /// </summary>
        public List<object[]> DequeueMultiple(int numberOfItems = -1)
        {
            List<object[]> itemsOut = new List<object[]>();

            while (numberOfItems == -1 || itemsOut.Count < numberOfItems)
            {
                if (!_itemQueue.TryDequeue(out var nextItem))
                {
                    break;
                }
                if (nextItem != null)
                {
                    itemsOut.Add(nextItem);
                }
            }

            return itemsOut;
        }

        /// <summary>
        /// The array is stored as given and is picked up on a worker's next pass, so there is up to
        /// about a 100 ms delay.
        /// </summary>
        public void Enqueue(params object[] args)
        {
            if (_tokenSource.IsCancellationRequested)
            {
                throw new ObjectDisposedException("LocalMemoryQueue",
                    "Attempt to enqueue an item while disposing queue");
            }

            _itemQueue.Enqueue(args);
        }

        private void StartThreads(int numberOfThreads)
        {
            for (int cnt = 0; cnt < numberOfThreads; cnt++)
            {
                // The Func<Task> overload returns a task that covers the whole async loop. If the
                // token is already cancelled when the task is scheduled, it ends as canceled
                // without running.
                var newTask = Task.Run(new Func<Task>(ProcessQueueRunner), _tokenSource.Token);
                _allTasks.Add(newTask);
            }
        }

        private async Task ProcessQueueRunner(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Each worker takes at most one item per pass and then waits 100 ms, so one worker
                // handles at most about ten items a second. An item whose processor throws is logged
                // and dropped, and the worker goes on.
                if (_itemQueue.TryDequeue(out var items))
                {
                    // A null entry comes from Enqueue being called with a null array.
                    if (items != null)
                    {
                        try
                        {
                            // Exceptions thrown by the processor arrive wrapped in
                            // TargetInvocationException and are caught below.
                            _processor.DynamicInvoke(items);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error in LocalMemoryQueue processor.");
                        }
                    }
                }
                // Cancelling during this wait throws TaskCanceledException, which ends the worker
                // task as canceled; this is the normal shutdown path.
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A repeated Dispose returns here without touching the token again.
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;
            _tokenSource.Cancel();
            // Workers finish the item in hand; a worker that was waiting or had not started ends
            // as canceled.
            try
            {
                // Blocks until every worker ends, so a long processor call in progress delays
                // Dispose.
                Task.WaitAll(_allTasks.ToArray());
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
            }
            _allTasks.Clear();
            _tokenSource.Dispose();
            // The instance does not store its name, so the key is found by scanning for the entry
            // whose value is this queue.
            AllLocalQueues.TryRemove(AllLocalQueues.Keys.FirstOrDefault(IsThisQueue), out _);
        }

        /// <summary>
        /// This parameterless overload lets StartThreads wrap the runner in a Func&lt;Task&gt;.
        /// </summary>
        private Task ProcessQueueRunner()
        {
            return ProcessQueueRunner(_tokenSource.Token);
        }

        private bool IsThisQueue(string queueName)
        {
            return AllLocalQueues[queueName] == this;
        }
    }
}
