/*
 * Runs an operation repeatedly until it succeeds, retrying a failure only when the exception's
 * exact runtime type appears in transientExceptions. The result overloads also retry when
 * resultPredicate rejects the result. Each retry first waits pollInterval, 500 ms by default, with
 * Task.Delay. The three overloads share one loop and differ only in sync or async invocation and
 * in whether a result is checked.
 */
namespace Meltelix.Core.Infrastructure;

public static class RetryTaskFactory
{
    private static readonly TimeSpan DefaultPollInterval = new(0, 0, 0, 0, 500);

    public static async Task<T> Run<T>(Func<T> func,
        Func<T, bool> resultPredicate,
        List<Type> transientExceptions = null,
        int retryCount = 5,
        TimeSpan? pollInterval = null)
    {
        // Counts the retries made so far. It grows after a predicate rejection as well as after a
        // transient exception, but only the catch block compares it with retryCount.
        var currentRetry = 0;

        pollInterval ??= DefaultPollInterval;

        while (true)
        {
            try
            {
                var result = func.Invoke();
                // A null predicate accepts the first result that does not throw.
                if (resultPredicate == null) return result;
                if (resultPredicate.Invoke(result)) return result;
            }
            catch (Exception ex)
            {
                // Without a list nothing counts as transient, and subclasses of a listed type do
                // not match. With retryCount 5, the counter is 0 at the first failure and 6 at the
                // seventh, so the seventh consecutive transient failure is rethrown.
                if (transientExceptions == null) throw;

                if (transientExceptions.Contains(ex.GetType()))
                {
                    if (currentRetry > retryCount) throw;
                }
                else
                {
                    throw;
                }
            }

            currentRetry++;
            await Task.Delay(pollInterval.Value);
        }
    }


    public static async Task Run(Func<Task> func,
        List<Type> transientExceptions = null,
        int retryCount = 5,
        TimeSpan? pollInterval = null)
    {
        var currentRetry = 0;

        pollInterval ??= DefaultPollInterval;

        while (true)
        {
            try
            {
                await func.Invoke();
                break;
            }
            catch (Exception ex)
            {
                if (transientExceptions == null) throw;

                if (transientExceptions.Contains(ex.GetType()))
                {
                    if (currentRetry > retryCount) throw;
                }
                else
                {
                    throw;
                }
            }

            currentRetry++;
            await Task.Delay(pollInterval.Value);
        }
    }


    public static async Task<T> Run<T>(Func<Task<T>> func,
        Func<T, bool> resultPredicate,
        List<Type> transientExceptions = null,
        int retryCount = 5,
        TimeSpan? pollInterval = null)
    {
        var currentRetry = 0;

        pollInterval ??= DefaultPollInterval;

        while (true)
        {
            try
            {
                var result = await func.Invoke();
                if (resultPredicate == null) return result;
                if (resultPredicate.Invoke(result)) return result;
            }
            catch (Exception ex)
            {
                if (transientExceptions == null) throw;

                if (transientExceptions.Contains(ex.GetType()))
                {
                    if (currentRetry > retryCount) throw;
                }
                else
                {
                    throw;
                }
            }

            currentRetry++;
            await Task.Delay(pollInterval.Value);
        }
    }
}
