/*
 * Exception type that only passes its caller-supplied message to Exception.
 */
using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	public class InvalidTenantException : Exception
	{
		public InvalidTenantException(string message) : base(message)
		{
		}
	}
}
