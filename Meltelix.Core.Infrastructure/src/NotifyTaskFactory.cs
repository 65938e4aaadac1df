/*
 * Polls a value until a predicate accepts it and gives up after a timeout or on caller
 * cancellation. It comes in a form with a synchronous getter and one with an async getter. Both
 * return default(T) when they give up, which callers cannot tell apart from an accepted default
 * value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure
{
    public static class NotifyTaskFactory
    {
        /// <summary>
        /// Two minutes by default; with the 10 ms poll below, that allows at most about 12,000
        /// attempts, fewer when getResult takes time.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = new TimeSpan(0, 2, 0);
        private static readonly TimeSpan DefaultPollInterval = new TimeSpan(0, 0, 0, 0, 10);

        public static async Task<T> WaitUntilAsync<T>(Func<T> getResult, Func<T, bool> isResultValid,
            TimeSpan? timeout = default, TimeSpan? pollInterval = default,
            CancellationToken cancellationToken = default)
        {
            timeout ??= DefaultTimeout;
            pollInterval ??= DefaultPollInterval;

            using var cts = new CancellationTokenSource(timeout.Value);
            
            // The linked token fires on whichever comes first, the timeout or the caller's token;
            // if the caller's token is already cancelled, the loop never runs.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken);

            try
            {
                while (!linkedCts.Token.IsCancellationRequested)
                {
                    var result = getResult();

                    if (isResultValid(result))
                    {
                        return result;
                    }

                    // Cancellation during the delay throws TaskCanceledException, which is caught
                    // below; exceptions from getResult or isResultValid propagate.
                    await Task.Delay(pollInterval.Value, linkedCts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // ignore
            }

            return default;
        }

        public static async Task<T> WaitUntilTaskAsync<T>(Func<Task<T>> getResultAsync, Func<T, bool> isResultValid,
            TimeSpan? timeout = default, TimeSpan? pollInterval = default,
            CancellationToken cancellationToken = default)
        {
            timeout ??= DefaultTimeout;
            pollInterval ??= DefaultPollInterval;

            using var cts = new CancellationTokenSource(timeout.Value);
            using var linkedCts =
                CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken);

            try
            {
                while (!linkedCts.Token.IsCancellationRequested)
                {
                    // getResultAsync gets no token, so one slow call can run past the timeout,
                    // because the deadline is only checked between calls.
                    var result = await getResultAsync();

                    if (isResultValid(result))
                    {
                        return result;
                    }

                    await Task.Delay(pollInterval.Value, linkedCts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // ignore
            }

            return default;
        }
    }
}
