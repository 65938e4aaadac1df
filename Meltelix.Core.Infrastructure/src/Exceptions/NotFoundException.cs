/*
 * Message-only exception; ObjectPoolFactory throws it when no pool exists for a key.
 */
using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	public class NotFoundException : Exception
	{
		public NotFoundException(string message) : base(message)
		{
		}
	}
}
