/*
 * Blocks the caller until an async delegate finishes, starting the delegate on the default
 * thread-pool scheduler through one shared task factory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure
{
    public static class AsyncHelper
    {
        private static readonly TaskFactory MyTaskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        public static void RunSync(Func<Task> func)
        {
            // Unwrap yields the delegate's own task, and GetResult rethrows its first exception
            // directly instead of wrapping it in AggregateException.
            MyTaskFactory.StartNew(func).Unwrap().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            return MyTaskFactory.StartNew(func).Unwrap().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
