using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	/// <summary>
	/// Token invalid exception
	/// </summary>
	public class TokenInvalidException : Exception
	{
		/// <summary>
		/// Exceptions for invalid tokens
		/// </summary>
		/// <param name="message">message to display</param>
		public TokenInvalidException(string message) : base(message)
		{
		}
	}
}
