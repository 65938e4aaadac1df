/*
 * Base for the masking attributes: each subclass implements Mask<T>, and the shared protected
 * helper does the character work. The helper clamps start and length, collapses runs of spaces,
 * then handles each character by its kind and index.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Masking
{
	public abstract class MaskingAttribute : Attribute, IMaskingAttribute
	{
		public abstract string Mask<T>(T value);

		protected string Mask(string stringValue, int start, char maskCharacter = 'X', int maskLength = 0,
			bool maskSpecialCharacters = false, char[] allowedSpecialCharacters = default,
			char? replaceSpecialCharacterBy = default)
		{
			if (string.IsNullOrWhiteSpace(stringValue))
				return null;

			if (start < 0)
				start = 0;

			// A start past the last index is moved to 1; for example, start 5 on "abc" becomes 1.
			if (stringValue.Length > 1 && start > stringValue.Length - 1)
				start = 1;

			// A length of 0 means through to the end, and longer lengths are clamped to what
			// remains after start.
			if (maskLength == 0)
				maskLength = stringValue.Length - start;

			if (maskLength > (stringValue.Length - start))
				maskLength = stringValue.Length - start;

			if (allowedSpecialCharacters == null)
				allowedSpecialCharacters = _allowedSpecialChars;

			stringValue = ReplaceMultipleSpacesBySingleSpace(stringValue);

			var allData = new StringBuilder();
			var currentCharacterIndex = -1;
			foreach (var character in stringValue)
			{
				currentCharacterIndex++;

				// if curr character in special characters and masking special characters not allowed then dont mask this character
				if (!maskSpecialCharacters && allowedSpecialCharacters.Any(x => x == character))
				{
					// Special characters are checked before the index, so they stay visible even
					// inside the masked range unless maskSpecialCharacters is set. A replacement
					// character, if given, takes their place.
					if (replaceSpecialCharacterBy.HasValue)
						allData.Append(replaceSpecialCharacterBy.Value);
					else
						allData.Append(character);

					continue;
				}

				//if index is greater than completed mask length then do not mask this character
				if (currentCharacterIndex >= (maskLength + start))
				{
					allData.Append(character);
					continue;
				}

				// Any other character below index start + maskLength is masked: "AB-12" with start
				// 0 and length 3 gives "XX-12".
				allData.Append(maskCharacter);
			}

			return allData.ToString();
		}

		private static string ReplaceMultipleSpacesBySingleSpace(string stringValue)
		{
			var options = RegexOptions.None;
			var regex = new Regex("[ ]{2,}", options);
			stringValue = regex.Replace(stringValue, " ");
			return stringValue;
		}

		/// <summary>
		/// Default characters left visible when no list is given: dash, slash, space, dot and
		/// comma.
		/// </summary>
		private readonly char[] _allowedSpecialChars = new char[] { '-', '/', ' ', '.', ',' };
	}
}
