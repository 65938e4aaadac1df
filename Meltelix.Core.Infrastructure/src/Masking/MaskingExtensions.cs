/*
 * Extension shortcuts that build a new masking attribute on each call and apply it. The email and
 * card helpers return null or blank input unchanged, whereas the email attribute alone would
 * return null.
 */
using Meltelix.Core.Infrastructure.Exceptions;

namespace Meltelix.Core.Infrastructure.Masking
{
	public static class MaskingExtensions
	{
		public static string MaskEmail(this string stringValue)
		{
			// If null or empty, don't change
			if (string.IsNullOrWhiteSpace(stringValue))
				return stringValue;

			var mask = new EmailMaskingAttribute();
			return mask.Mask(stringValue);
		}

		public static string MaskCreditCard(this string stringValue)
		{
			// If null or empty, don't change
			if (string.IsNullOrWhiteSpace(stringValue))
				return stringValue;

			var mask = new CreditCardMaskingAttribute();
			return mask.Mask(stringValue);
		}

		/// <summary>
		/// Uses the constructor without a replacement character, so kept special characters stay as
		/// they are; blank input gives null.
		/// </summary>
		public static string MaskAllCharacter<T>(this T value, char maskingChar = 'X',
			bool maskSpecialCharacters = false, char[] allowedSpecialCharacters = null)
		{
			var mask = new MaskAllCharacterAttribute(maskingChar, maskSpecialCharacters,
				allowedSpecialCharacters);
			return mask.Mask(value);
		}
	}
}
