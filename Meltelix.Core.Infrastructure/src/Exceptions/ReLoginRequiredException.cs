using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	/// <summary>
	/// Login again exception
	/// </summary>
	public class ReLoginRequiredException : Exception
	{
		/// <summary>
		/// Relogin required exception
		/// </summary>
		/// <param name="message">message to display</param>
		public ReLoginRequiredException(string message) : base(message)
		{
		}
	}
}
