using System;

namespace Meltelix.Core.Infrastructure.Exceptions
{
	/// <summary>
	/// Exception for business Rules
	/// </summary>
	public sealed class RuleNotSatisfiedException : Exception
	{
		/// <summary>
		/// Exceptions for business Rules
		/// </summary>
		/// <param name="message">message to display</param>
		public RuleNotSatisfiedException(string message) : base(message)
		{
			// Marks business-rule failures so error logging can skip them.
			this.Data["SkipLog"] = true;
		}
	}
}
