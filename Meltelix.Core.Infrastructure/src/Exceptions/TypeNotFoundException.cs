/*
 * Message-only exception that adds nothing beyond handing its text to Exception.
 */
using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	public class TypeNotFoundException : Exception
	{
		public TypeNotFoundException(string message) : base(message)
		{
		}
	}
}
