/*
 * Hands out loggers from one static ILoggerFactory, so AddLoggerFactory should run first.
 * Otherwise a default LoggerFactory with no providers is created lazily, and loggers taken from it
 * stay bound to it after a later swap.
 */
using Microsoft.Extensions.Logging;

namespace Meltelix.Core.Infrastructure.Logging
{
	public class ApplicationLoggerFactory
	{
		private static ILoggerFactory _loggerFactory;

		public static void AddLoggerFactory(ILoggerFactory loggerFactory)
		{
			LoggerFactory = loggerFactory;
		}

		private static ILoggerFactory LoggerFactory
		{
			get => _loggerFactory ?? (_loggerFactory = new LoggerFactory());
			set => _loggerFactory = value;
		}

		public static ILogger CreateLogger<T>()
		{
			return LoggerFactory.CreateLogger<T>();
		}

		public static ILogger CreateLogger(string name)
		{
			return LoggerFactory.CreateLogger(name);
		}
	}
}
