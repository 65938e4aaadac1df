using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class EmailMaskingAttribute : MaskingAttribute
	{
		/// <summary>
		/// Keeps the first and last character of the local part and the first character of the
		/// domain label; the rest becomes '*'.
		/// </summary>
		private static string _PATTERN =
			@"(?<=[\w]{1})[\w-\._\+%\\]*(?=[\w]{1}@)|(?<=@[\w]{1})[\w-_\+%]*(?=\.)";

		private readonly string _targetProperty;

		public EmailMaskingAttribute(string targetProperty = null)
		{
			_targetProperty = targetProperty;
		}

		public override string Mask<T>(T value)
		{
			if (value != null && value.GetType() != typeof(string))
				throw new NotSupportedException("Value must be string type for email masking");

			var email = Convert.ToString(value);

			// Returns null, not the input, for blank values.
			if (string.IsNullOrWhiteSpace(email))
				return null;

			if (!email.Contains("@"))
				return new string('*', email.Length);

			// Local parts shorter than 4 characters give a fixed mask that reveals nothing.
			if (email.Split('@')[0].Length < 4)
				return "*@*.*";

			return Regex.Replace(email, _PATTERN, m => string.Empty.PadLeft(m.Length, '*'));
		}
	}
}
