/*
 * Masks a card-number string so that at most its last four characters stay readable. A result that
 * has no dashes is then split into dash-joined groups of four.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class CreditCardMaskingAttribute : MaskingAttribute
	{
		private readonly string _targetProperty;

		public CreditCardMaskingAttribute(string targetProperty = null)
		{
			_targetProperty = targetProperty;
		}

		public override string Mask<T>(T value)
		{
			if (value != null && value.GetType() != typeof(string))
				throw new NotSupportedException("Value must be string type for credit card number masking");

			var stringVal = Convert.ToString(value);

			if (string.IsNullOrWhiteSpace(stringVal))
				return stringVal;

			stringVal = Regex.Replace(stringVal, @"[^0-9- ]", "", RegexOptions.None, TimeSpan.FromSeconds(1.5));
			// All but the last four characters are masked, or every character if there are fewer
			// than four. Spaces come out as dashes, so "4111 1111 1111 1234" gives
			// "XXXX-XXXX-XXXX-1234".
			stringVal = Mask(stringVal, 0, 'X', stringVal.Length >= 4 ? stringVal.Length - 4 : stringVal.Length,
				false, new[] {'-', ' '}, '-');

			// Grouping runs only on a dash-free result whose length divides by four.
			// "4111111111111234" masks to "XXXXXXXXXXXX1234" and then becomes
			// "XXXX-XXXX-XXXX-1234".
			if (string.IsNullOrWhiteSpace(stringVal) || stringVal.Contains('-') || stringVal.Length % 4 != 0)
				return stringVal;
			var sBuilder = new StringBuilder();
			for (var i = 0; i < stringVal.Length; i += 4)
			{
				sBuilder.Append($"{stringVal.Substring(i, 4)}-");
			}

			return sBuilder.ToString().Trim('-');
		}
	}
}
