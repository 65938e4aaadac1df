namespace Meltelix.Core.Infrastructure.Helpers
{
	/// <summary>
	/// Circuit breaker for a remote host: after retryCount failures in a row the connection counts as
	/// interrupted for breakDelay.
	/// </summary>
	public class HostConnection
	{
		private readonly int _retryCount;
		private readonly TimeSpan _breakDelay;
		private int _failures;
		private DateTime _interruptedUntil;

		public HostConnection(int retryCount, TimeSpan breakDelay)
		{
			_retryCount = retryCount;
			_breakDelay = breakDelay;
		}

		/// <summary>
		/// True while the connection is interrupted.
		/// </summary>
		public bool IsInterrupted => _interruptedUntil > DateTime.UtcNow;

		public void RecordFailure()
		{
			if (Interlocked.Increment(ref _failures) < _retryCount) return;
			_failures = 0;
			_interruptedUntil = DateTime.UtcNow + _breakDelay;
		}

		public void RecordSuccess()
		{
			_failures = 0;
			_interruptedUntil = default;
		}
	}
}
