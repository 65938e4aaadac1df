/*
 * Shifts each ASCII letter and digit by a fixed amount within its own range, wrapping around, and
 * leaves every other character unchanged. Lowercase letters, uppercase letters and digits each
 * take their own shift. Decrypt calls Encrypt with the three shifts negated, so the same numbers
 * undo the change. Each private helper returns '\0' when a character is outside its range, and
 * Encrypt tries the helpers in turn until one returns something else.
 */
namespace Meltelix.Core.Infrastructure.Security;

/// <summary>
/// Provides set of methods to encrypt/decrypt the string. Each charcters will be moved to a specific number based on the given numbers. 
/// </summary>
/// <remarks>
/// This class provides methods for encryption and decryption using twisting characters algorithm
/// </remarks>
public class CypherHelper
{
   //Use following encryption alghorithm to encrypt/decrypt the connection string using cypher key
   public static string Encrypt(string value, int lowerCaseCypher, int upperCaseCypher,
      int numericCypher)
   {
      // The method works on a char array copy of the input. A null value fails here with a
      // NullReferenceException.
      var characters = value.ToCharArray();
      for (var i = 0; i < characters.Length; i++)
      {
         var character = characters[i];
         // Punctuation, whitespace and symbols pass through unchanged.
         if (!char.IsLetterOrDigit(character))
         {
            characters[i] = character;
            continue;
         }

         // A '\0' from a helper means the character is outside that helper's range. A shifted
         // result can never be '\0', because it always lands back inside the range. Letters and
         // digits outside ASCII, such as 'é', get '\0' from all three helpers and stay as they
         // are.
         var shifted = ShiftLowerCaseLetter(character, lowerCaseCypher);
         if (shifted != default(char))
         {
            characters[i] = shifted;
            continue;
         }

         shifted = ShiftUpperCaseLetter(character, upperCaseCypher);
         if (shifted != default(char))
         {
            characters[i] = shifted;
            continue;
         }

         shifted = ShiftNumeric(character, numericCypher);
         if (shifted != default(char)) characters[i] = shifted;
      }

      return new string(characters);
   }

   public static string Decrypt(string value, int lowerCaseCypher, int upperCaseCypher,
      int numericCypher)
   {
      // Example: Encrypt("aZ9", 3, 1, 2) gives "dA1", and Decrypt("dA1", 3, 1, 2) runs Encrypt
      // with -3, -1 and -2. 'A'-1 is '@', which is below 'A', so 26 is added to give 'Z'; '1'-2 is
      // '/', so 10 is added to give '9'.
      return Encrypt(value, -lowerCaseCypher, -upperCaseCypher, -numericCypher);
   }


#region Private methods
#region Letters methods
   private static char ShiftLowerCaseLetter(char letter, int shift)
   {
#region Process input parameters
      // Shifts are clamped, not reduced modulo 26. A shift of 30 becomes 26, which maps every
      // letter to itself, and -30 becomes -26, so Decrypt still mirrors Encrypt.
      if (shift > 26) shift = 26;

      if (shift < -26) shift = -26;
#endregion

#region Check parameters
      if (!char.IsLetter(letter))
      {
         return '\0';
      }

      if (letter > 'z' || letter < 'a')
      {
         return '\0';
      }

      // After clamping, the sum is at most one wrap out of range. For example, 'y' + 3 is 124,
      // above 'z' (122), so 26 is subtracted to give 'b'.
      letter = (char)(letter + shift);
      if (letter > 'z')
      {
         letter = (char)(letter - 26);
      }
      else if (letter < 'a')
      {
         letter = (char)(letter + 26);
      }

      return letter;
#endregion
   }

   private static char ShiftUpperCaseLetter(char letter, int shift)
   {
#region Process input parameters
      if (shift > 26) shift = 26;

      if (shift < -26) shift = -26;
#endregion

#region Check parameters
      if (!char.IsLetter(letter))
      {
         return '\0';
      }

      if (letter > 'Z' || letter < 'A')
      {
         return '\0';
      }

      letter = (char)(letter + shift);

      if (letter > 'Z')
      {
         letter = (char)(letter - 26);
      }

      else if (letter < 'A')
      {
         letter = (char)(letter + 26);
      }

      return letter;
#endregion
   }

   private static char ShiftNumeric(char letter, int shift)
   {
#region Process input parameters
      // Digits wrap over 10. For example, '8' + 5 is 61, above '9' (57), so 10 is subtracted to
      // give '3'.
      if (shift > 10) shift = 10;

      if (shift < -10) shift = -10;
#endregion

#region Check parameters
      if (!char.IsDigit(letter))
      {
         return '\0';
      }

      if (letter > '9' || letter < '0')
      {
         return '\0';
      }

      letter = (char)(letter + shift);

      if (letter > '9')
      {
         letter = (char)(letter - 10);
      }
      else if (letter < '0')
      {
         letter = (char)(letter + 10);
      }

      return letter;
#endregion
   }
#endregion
#endregion
}
