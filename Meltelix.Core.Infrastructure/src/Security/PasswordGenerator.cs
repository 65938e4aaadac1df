namespace Meltelix.Core.Infrastructure.Security;

using System;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// Given a length and number of non alphanumeric characters, it would generate
/// a password with required rules
/// </summary>
public static class PasswordGenerator
{
    private static char[] punctuations = "!@#$%^&*()_-+=[{]};:>|./?"
        .ToCharArray();

    public static string GeneratePassword(int length, int numberOfNonAlphanumericCharacters)
    {
        return GeneratePassword(length, numberOfNonAlphanumericCharacters, punctuations);
    }

    public static string GeneratePassword(int length, int numberOfNonAlphanumericCharacters, char[] allowedSymbols)
    {
        // The check allows 1 to 128 characters, even though the message says 8.
        if (length < 1 || length > 128)
        {
            throw new ArgumentException("Invalid password length. It must be between 8 and 128");
        }

        // The symbol count must lie between 0 and the length, so the fill step below can always
        // find letters or digits to replace.
        if (numberOfNonAlphanumericCharacters > length || numberOfNonAlphanumericCharacters < 0)
        {
            throw new ArgumentException(
                "Number of non alpha numeric characters length cannot exceed total length of the password");
        }

        string password;
        int matchIndex;
        do
        {
            var data = new byte[length];
            var chars = new char[length];
            int nonAlphaNumericChars = 0;

            using (var crypto = new RNGCryptoServiceProvider())
            {
                crypto.GetBytes(data);
            }

            for (int iterator = 0; iterator < length; iterator++)
            {
                // GetInt32 excludes its upper bound, so candidates run from '!' (33) to '}' (125)
                // and never include '~'.
                var letter = (char)RandomNumberGenerator.GetInt32(33, 126);
                if (!char.IsLetterOrDigit(letter) && nonAlphaNumericChars < numberOfNonAlphanumericCharacters)
                {
                    // A symbol that is not in the allowed set is swapped for a random allowed
                    // symbol, so it still counts toward the quota.
                    if (allowedSymbols.All(x => x != letter))
                    {
                        letter = allowedSymbols[RandomNumberGenerator.GetInt32(0, allowedSymbols.Length)];
                    }

                    chars[iterator] = letter;
                    nonAlphaNumericChars++;
                }
                else
                {
                    // Once the quota is full, punctuation is redrawn, but symbols such as '$' or
                    // '+' are not punctuation and can still get through.
                    if (!char.IsLetterOrDigit(letter))
                    {
                        // this means it is a symbol, make sure we don't add symbols that browsers won't allow to submit
                        letter = (char)RandomNumberGenerator.GetInt32(33, 126);
                        while (char.IsPunctuation(letter))
                        {
                            letter = (char)RandomNumberGenerator.GetInt32(33, 126);
                        }
                    }

                    chars[iterator] = letter;
                }
            }

            // If the random draw gave too few symbols, random letters or digits are overwritten
            // until the requested count is reached.
            if (nonAlphaNumericChars < numberOfNonAlphanumericCharacters)
            {
                for (int i = 0; i < numberOfNonAlphanumericCharacters - nonAlphaNumericChars; i++)
                {
                    int randPos;
                    do
                    {
                        randPos = RandomNumberGenerator.GetInt32(0, length);
                    } while (!char.IsLetterOrDigit(chars[randPos]));

                    chars[randPos] = allowedSymbols[RandomNumberGenerator.GetInt32(0, allowedSymbols.Length)];
                }
            }

            password = new string(chars);
        } while (IsDangerousString(password, out matchIndex));

        return password;
    }

    #region "CROSS-SITE" SCRIPT DETECTION

    // This is the list of characters that much be HTML-encoded to mitigate XSS attacks
    private static readonly char[] startingChars = { '<', '&' };

    /// <summary>
    /// Scans for '&lt;' followed by a letter, '!', '/' or '?', and for "&amp;#". matchIndex holds
    /// the last '&lt;' or '&amp;' that was checked.
    /// </summary>
    internal static bool IsDangerousString(string s, out int matchIndex)
    {
        matchIndex = 0;

        int i = 0;
        while (true)
        {
            // Look for the start of one of our patterns 
            var n = s.IndexOfAny(startingChars, i);

            // If not found, the string is safe
            if (n < 0) return false;

            // If it's the last char, it's safe 
            if (n == s.Length - 1) return false;

            matchIndex = n;

            switch (s[n])
            {
                case '<':
                    // If the < is followed by a letter, or <!, < /, 
                    // it's unsafe (this includes </script>) 
                    if (IsAtoZ(s[n + 1]) || s[n + 1] == '!' || s[n + 1] == '/' || s[n + 1] == '?') return true;
                    break;
                case '&':
                    // If the & is followed by a #, it's unsafe (e.g. &#83;) 
                    if (s[n + 1] == '#') return true;
                    break;
            }

            // The search resumes after the match, so each '<' or '&' in the string is checked.
            i = n + 1;
        }
    }

    private static bool IsAtoZ(char c)
    {
        return ((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z'));
    }

    #endregion
}
