/*
 * Drives the pool, in-memory queue, retry and polling helpers directly and checks counts, object
 * identity and the exception types they raise. ObjectPoolFactory keeps named pools that a caller
 * fills and drains by name, while ObjectPool is exercised alone, both serially and from four
 * parallel workers. MemoryQueue hands enqueued arguments to a processor in the background, so that
 * test polls with NotifyTaskFactory instead of asserting at once. The retry and wait tests use
 * zero delays to stay fast.
 */
using System.Collections.Concurrent;
using Meltelix.Core.Infrastructure.Exceptions;
using Meltelix.Core.Infrastructure.ObjectPool;
using Meltelix.Core.Infrastructure.Queue;

namespace Meltelix.Core.Infrastructure.Tests;

public class ConcurrencyTests
{
    public class Connection
    {
        public int Number { get; init; }
    }

    [Fact]
    public async Task PoolFactoryReusesReleasedObjects()
    {
        var created = 0;
        var factory = new ObjectPoolFactory();
        // The delegate adds created++ to the number it is given, so the first object has Number
        // 100 only if 100 is passed in, and a second creation would leave created at 2.
        await factory.AddPoolFactoryIfNotExistAsync(number => Task.FromResult(new Connection { Number = number + created++ }), 100, "connections");

        var first = await factory.GetObjectAsync<Connection>("connections");
        await factory.ReleaseObjectAsync(first, "connections");
        var again = await factory.GetObjectAsync<Connection>("connections");

        // The same instance coming back after release, with created still 1, shows the pool reused
        // the object instead of building another.
        Assert.Same(first, again);
        Assert.Equal(100, first.Number);
        Assert.Equal(1, created);
        // A name with no registered pool raises NotFoundException rather than creating a pool on
        // demand.
        await Assert.ThrowsAsync<NotFoundException>(() => factory.GetObjectAsync<Connection>("other"));
    }

    [Fact]
    public async Task PoolGrowsAfterThreeCreationsAtCapacityAndCapsFreeTakes()
    {
        var pool = new ObjectPool<Connection>(() => new Connection(), "grow", 5);

        // Seven takes and no releases against a starting size of 5.
        for (var i = 0; i < 7; i++) await pool.TakeOneAsync();

        Assert.Equal(6, pool.PoolSize);
        Assert.Equal(7, pool.ActiveInstances);
        // Every instance is active, so asking only for a free one yields null instead of creating
        // or growing.
        Assert.Null(await pool.TakeFreeOneAsync());
        // RecycleAll brings the active count back to zero.
        pool.RecycleAll();
        Assert.Equal(0, pool.ActiveInstances);
    }

    [Fact]
    public async Task PoolCountsEveryConcurrentCreation()
    {
        var pool = new ObjectPool<Connection>(() => new Connection(), "shared", 5);

        // Four workers take 50000 each, 200000 in all; the exact active count shows that no
        // concurrent creation was lost.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(async () =>
        {
            for (var i = 0; i < 50000; i++) await pool.TakeOneAsync();
        })));

        Assert.Equal(200000, pool.ActiveInstances);
        Assert.Equal(25, pool.PoolSize);
    }

    [Fact]
    public async Task MemoryQueueRunsEachItemThroughTheProcessor()
    {
        var seen = new ConcurrentBag<string>();
        // A fresh name per run keeps this queue from clashing with others, since names must be
        // unique.
        var name = Guid.NewGuid().ToString();
        // The cast selects the overload for a two-argument async processor; each Enqueue supplies
        // those two arguments.
        using var queue = new MemoryQueue(name, (Func<string, int, Task>)(async (text, number) =>
        {
            await Task.Yield();
            seen.Add(text + number);
        }), 2);

        queue.Enqueue("a", 1);
        queue.Enqueue("b", 2);
        // Items are processed in the background, so the test polls the count for up to five
        // seconds.
        await NotifyTaskFactory.WaitUntilAsync(() => seen.Count, count => count == 2, TimeSpan.FromSeconds(5));

        // Sorting first, because processing order is not fixed.
        Assert.Equal(new[] { "a1", "b2" }, seen.OrderBy(s => s));
        // Building a second queue under a taken name throws, while CreateQueueIfNotExist returns
        // the instance already registered.
        Assert.Throws<InvalidOperationException>(() => new MemoryQueue(name, (Action)(() => { })));
        Assert.Same(queue, MemoryQueue.CreateQueueIfNotExist(name, (Action)(() => { })));
        new MemoryQueue(Guid.NewGuid().ToString(), (Action)(() => { }), 16).Dispose();
    }

    [Fact]
    public async Task RetryStopsOnSuccessAndGivesUpOnTransientFailures()
    {
        var attempts = 0;
        // Attempts return 1, 2, 3, and the predicate accepts 3, so the run stops there, well
        // within the limit of 5.
        var result = await RetryTaskFactory.Run(() => ++attempts, value => value == 3, null, 5, TimeSpan.Zero);
        Assert.Equal(3, result);

        attempts = 0;
        // TimeoutException is listed as transient, so it is retried until attempts run out and
        // then thrown to the caller.
        await Assert.ThrowsAsync<TimeoutException>(() => RetryTaskFactory.Run<int>(async () =>
        {
            attempts++;
            await Task.Yield();
            throw new TimeoutException();
        }, null, new List<Type> { typeof(TimeoutException) }, 2, TimeSpan.Zero));
        // With a limit of 2 the test accepts either 3 or 4 attempts.
        Assert.InRange(attempts, 3, 4);

        attempts = 0;
        // InvalidOperationException is not in the transient list, so it escapes after the first
        // attempt with no retry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RetryTaskFactory.Run(new Func<int>(() =>
        {
            attempts++;
            throw new InvalidOperationException();
        }), null, new List<Type> { typeof(TimeoutException) }, 2, TimeSpan.Zero));
        Assert.Equal(1, attempts);
    }

    [Fact]
    public async Task WaitingReturnsTheFirstValidResultOrDefaultOnTimeout()
    {
        var polls = 0;

        // Polling stops at the first result the predicate accepts, here the third.
        Assert.Equal(3, await NotifyTaskFactory.WaitUntilTaskAsync(() => Task.FromResult(++polls), value => value == 3));
        // A condition that never holds returns default, null for string, once the 50 ms limit
        // passes.
        Assert.Null(await NotifyTaskFactory.WaitUntilAsync(() => "never", value => value == "ok", TimeSpan.FromMilliseconds(50)));
        Assert.Equal(42, AsyncHelper.RunSync(async () =>
        {
            await Task.Delay(1);
            return 42;
        }));
        // RunSync surfaces the task's own exception type rather than a wrapper.
        Assert.Throws<ArgumentException>(() => AsyncHelper.RunSync(() => Task.FromException(new ArgumentException())));
    }
}
