/*
 * Encrypts and decrypts with a password, as byte arrays or as Base64 strings of UTF-8 text. Each
 * encryption draws two fresh 16-byte salts, derives an AES-256 key and an HMAC-SHA256 key from the
 * password with PBKDF2, and encrypts with AES-CBC under a fresh IV. Decryption reads the salts
 * after an optional non-secret prefix and checks the tag before decrypting. With throwOnFailure
 * false, it returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltelix.Core.Infrastructure.Security
{
	/// <summary>
	/// Password-based authenticated encryption: AES-CBC, then an HMAC-SHA256 over everything before the tag.
	/// Both keys are derived from the password (PBKDF2) with their own random salts.
	/// Layout: [non-secret payload][crypt salt][auth salt][IV][cipher text][tag].
	/// </summary>
	public static class EncryptionSymmetricHelper
	{
		private const int SaltBytes = 16;
		private const int KeyBytes = 32;
		private const int BlockBytes = 16;
		private const int TagBytes = 32;
		/// <summary>
		/// Each call runs PBKDF2 twice, once per salt, so every encryption and every decryption
		/// pays this count twice.
		/// </summary>
		private const int Iterations = 10000;

		public static string SimpleEncryptWithPassword(this string secretMessage, string password)
		{
			ThrowException.IfNull(secretMessage);
			return Convert.ToBase64String(SimpleEncryptWithPassword(Encoding.UTF8.GetBytes(secretMessage), password));
		}

		public static string SimpleDecryptWithPassword(this string encryptedMessage, string password, int nonSecretPayloadLength = 0, bool throwOnFailure = true)
		{
			byte[] cipherText;
			try
			{
				// With throwOnFailure false, a null input or malformed Base64 is caught below and
				// ends as null rather than an exception.
				cipherText = Convert.FromBase64String(encryptedMessage ?? throw new ArgumentNullException(nameof(encryptedMessage)));
			}
			catch (Exception) when (!throwOnFailure)
			{
				return null;
			}
			var plainText = SimpleDecryptWithPassword(cipherText, password, nonSecretPayloadLength, throwOnFailure);
			return plainText == null ? null : Encoding.UTF8.GetString(plainText);
		}

		public static byte[] SimpleEncryptWithPassword(byte[] secretMessage, string password)
		{
			ThrowException.IfNull(secretMessage);
			ThrowException.IfNull(password);
			var cryptSalt = RandomNumberGenerator.GetBytes(SaltBytes);
			var authSalt = RandomNumberGenerator.GetBytes(SaltBytes);

			using var aes = Aes.Create();
			aes.Key = DeriveKey(password, cryptSalt);
			aes.GenerateIV();
			// EncryptCbc pads with PKCS7, so the cipher text is always at least one block: an
			// empty message gives 16 bytes of cipher text and a 96-byte result.
			var cipherText = aes.EncryptCbc(secretMessage, aes.IV);

			var message = cryptSalt.Concat(authSalt).Concat(aes.IV).Concat(cipherText).ToArray();
			var tag = HMACSHA256.HashData(DeriveKey(password, authSalt), message);
			return message.Concat(tag).ToArray();
		}

		public static byte[] SimpleDecryptWithPassword(byte[] encryptedMessage, string password, int nonSecretPayloadLength = 0, bool throwOnFailure = true)
		{
			try
			{
				ThrowException.IfNull(encryptedMessage);
				ThrowException.IfNull(password);
				// With no prefix, 32 salt bytes plus 16 IV bytes give 48. The minimum accepted
				// length adds one cipher block and the tag: 48 + 16 + 32 = 96.
				var headerLength = nonSecretPayloadLength + 2 * SaltBytes + BlockBytes;
				if (nonSecretPayloadLength < 0 || encryptedMessage.Length < headerLength + BlockBytes + TagBytes)
					throw new CryptographicException("The encrypted message is too short.");

				var cryptSalt = encryptedMessage.AsSpan(nonSecretPayloadLength, SaltBytes).ToArray();
				var authSalt = encryptedMessage.AsSpan(nonSecretPayloadLength + SaltBytes, SaltBytes).ToArray();
				var message = encryptedMessage.AsSpan(0, encryptedMessage.Length - TagBytes);
				// The tag also covers the non-secret prefix. It is compared in fixed time before
				// any decryption, so altered bytes never reach DecryptCbc.
				var tag = HMACSHA256.HashData(DeriveKey(password, authSalt), message);
				if (!CryptographicOperations.FixedTimeEquals(tag, encryptedMessage.AsSpan(encryptedMessage.Length - TagBytes)))
					throw new CryptographicException("The encrypted message failed authentication.");

				using var aes = Aes.Create();
				aes.Key = DeriveKey(password, cryptSalt);
				var iv = encryptedMessage.AsSpan(nonSecretPayloadLength + 2 * SaltBytes, BlockBytes);
				return aes.DecryptCbc(message.Slice(headerLength), iv);
			}
			catch (Exception) when (!throwOnFailure)
			{
				return null;
			}
		}

		private static byte[] DeriveKey(string password, byte[] salt) =>
			Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);
	}
}
