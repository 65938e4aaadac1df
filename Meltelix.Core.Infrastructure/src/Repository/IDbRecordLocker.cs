/*
 * Declares a disposable locker whose TakeLock returns an IDisposable; both timeouts are optional
 * and lockedBy defaults to "System".
 */
using System;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IDbRecordLocker : IDisposable
{
    Task<IDisposable> TakeLock(string resourceId, string lockedBy = "System",
        TimeSpan? waitForLockTimeout = null, TimeSpan? takeLockForSeconds = null);

    Task ReleaseLock();
}
