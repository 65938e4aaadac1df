/*
 * Masks every character of a simple-type value's text, keeping the allowed special characters
 * visible or replacing them with a chosen character. The result is cut to at most eight
 * characters, so any length beyond eight stays hidden. With the defaults, "123-45-6789" becomes
 * "XXX-XX-XXXX" and then "XXX-XX-X".
 */
using System;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class MaskAllCharacterAttribute : MaskingAttribute
	{
		private readonly char _maskingChar;
		private readonly bool _maskSpecialCharacters;
		private readonly char[] _allowedSpecialCharacters;
		private readonly char? _replaceSpecialCharacterBy;
		private readonly string _targetProperty;

		/// <summary>
		/// Every special character left visible is written as replaceSpecialCharacterBy.
		/// </summary>
		public MaskAllCharacterAttribute(char replaceSpecialCharacterBy, char maskingChar = 'X',
			bool maskSpecialCharacters = false, char[] allowedSpecialCharacters = default,
			string targetProperty = null)
		{
			_maskingChar = maskingChar;
			_maskSpecialCharacters = maskSpecialCharacters;
			_allowedSpecialCharacters = allowedSpecialCharacters;
			_replaceSpecialCharacterBy = replaceSpecialCharacterBy;
			_targetProperty = targetProperty;
		}

		/// <summary>
		/// This constructor leaves the replacement unset, so visible special characters keep their
		/// own form.
		/// </summary>
		public MaskAllCharacterAttribute(char maskingChar = 'X', bool maskSpecialCharacters = false,
			char[] allowedSpecialCharacters = default, string targetProperty = null)
		{
			_maskingChar = maskingChar;
			_maskSpecialCharacters = maskSpecialCharacters;
			_allowedSpecialCharacters = allowedSpecialCharacters;
			_targetProperty = targetProperty;
		}

		public override string Mask<T>(T value)
		{
			if (value != null && !value.IsSimpleType())
				throw new NotSupportedException("Value must be simple type");

			var stringValue = Convert.ToString(value);
			// Null, empty or whitespace text returns null.
			if (string.IsNullOrWhiteSpace(stringValue))
				return null;

			var allData = Mask(stringValue, 0, _maskingChar, maskSpecialCharacters: _maskSpecialCharacters,
				allowedSpecialCharacters: _allowedSpecialCharacters, replaceSpecialCharacterBy: _replaceSpecialCharacterBy);

			if (allData.Length > 8)
				allData = allData.Substring(0, 8);
			return allData;
		}
	}
}
