using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Meltelix.Core.Infrastructure.Logging
{
	public class PerformanceLogger : IDisposable
	{
		/// <summary>
		/// Static and created on first use, so it keeps the factory that was active at that moment.
		/// </summary>
		private static ILogger _logger;

		private readonly string _codeBlockIdentifier;
		private readonly Stopwatch _timer;
		private readonly DateTime _startTime;

		/// <summary>
		/// Add a using statement in the begining of the scope that needs to be logged
		/// </summary>
		/// <param name="codeBlockIdentifier">identifier to describe the scope of the code to be measured</param>
		public PerformanceLogger(string codeBlockIdentifier)
		{
			if (_logger == null)
				_logger = ApplicationLoggerFactory.CreateLogger<PerformanceLogger>();

			_codeBlockIdentifier = codeBlockIdentifier;
			// The wall-clock start is logged only for context; the duration comes from the
			// Stopwatch.
			_startTime = DateTime.UtcNow;
			_timer = new Stopwatch();
			_timer.Start();
		}

		/// <summary>
		/// Implicitly calls resources dispose and logs the speed measurement
		/// </summary>
		public void Dispose()
		{
			_timer.Stop();
			_logger.LogInformation(EventIdConstants.PerformanceLog, "{BlockName} - Time: {ElapsedTime} ms, StartTime {StartTime} EndTime {EndTime}",
				_codeBlockIdentifier, _timer.ElapsedMilliseconds, _startTime, DateTime.UtcNow);
		}
	}
}
