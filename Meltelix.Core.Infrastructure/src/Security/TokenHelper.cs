using System;
using System.Linq;
using System.Text;

namespace Meltelix.Core.Infrastructure.Security
{
	/// <summary>
	/// Helper methods for tokens
	/// </summary>
	public static class TokenHelper
	{
		/// <summary>
		/// Method to generate new token with specified expiration
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="expirationInHours"></param>
		/// <returns></returns>
		public static byte[] GenerateTokenBytes(string payload, int expirationInHours = 3)
		{
			// The first 8 bytes of every token hold the expiry as DateTime.ToBinary, so readers
			// can take it back with BitConverter.ToInt64 at offset 0.
			DateTime utcExpiration = DateTime.UtcNow;
			utcExpiration = utcExpiration.AddHours(expirationInHours);

			// The byte order follows the machine's endianness, so tokens are read back correctly
			// only on machines with the same byte order.
			byte[] expireTime = BitConverter.GetBytes(utcExpiration.ToBinary());
			byte[] payloadByte = Encoding.UTF8.GetBytes(payload);
			// Layout is 8 expiry bytes followed by the UTF-8 payload; an empty payload gives an
			// 8-byte token.
			return expireTime.Concat(payloadByte).ToArray();
		}

		/// <summary>
		/// Method to generate new token with specified expiration
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="expirationInHours"></param>
		/// <returns></returns>
		public static string GenerateToken(string payload, int expirationInHours = 3)
		{
			// Plain Base64, not encrypted, so the payload and expiry can be read by anyone holding
			// the token.
			return Convert.ToBase64String(GenerateTokenBytes(payload, expirationInHours));
		}

		/// <summary>
		/// Method to generate encrypted token with specified expiration
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="saltToEncrypt"></param>
		/// <param name="expirationInHours"></param>
		/// <returns></returns>
		public static string GenerateEncryptedToken(string payload, string saltToEncrypt, int expirationInHours = 3)
		{
			byte[] tokenBytes = GenerateTokenBytes(payload, expirationInHours);
			// The whole byte layout, expiry included, is encrypted, so the expiry cannot be read
			// without the password.
			return Convert.ToBase64String(EncryptionSymmetricHelper.SimpleEncryptWithPassword(tokenBytes, saltToEncrypt));
		}

		/// <summary>
		/// to decrypt a token
		/// </summary>
		/// <param name="encryptedToken"></param>
		/// <param name="saltToDecrypt"></param>
		/// <returns>decrypted token as string</returns>
		public static string DecryptToken(string encryptedToken, string saltToDecrypt)
		{
			byte[] encryptedByteArray =
				Convert.FromBase64String(encryptedToken);
			// Decryption failures from the helper propagate; a wrong password does not return an
			// empty payload here.
			byte[] decryptedByteArray = EncryptionSymmetricHelper.SimpleDecryptWithPassword(encryptedByteArray,
				saltToDecrypt);
			// 8 is the size of date which we have added in the beginning, remove it
			decryptedByteArray = decryptedByteArray.Skip(8).ToArray();
			// The expiry is dropped and not checked here; call TokenExpired separately to enforce
			// it.
			return Encoding.UTF8.GetString(decryptedByteArray);
		}

		/// <summary>
		/// Method to check if token is expired
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		public static bool TokenExpired(string token)
		{
			// Works only on unencrypted tokens; fewer than 8 decoded bytes makes ToInt64 throw.
			DateTime expireDate = DateTime.FromBinary(BitConverter.ToInt64(Convert.FromBase64String(token), 0));
			// Comparison is in UTC because the expiry was written from DateTime.UtcNow.
			return expireDate < DateTime.UtcNow;
		}

		/// <summary>
		/// Method to check if encrypted token is expired
		/// </summary>
		/// <param name="encryptedToken"></param>
		/// <param name="saltToDecrypt"></param>
		/// <returns></returns>
		public static bool TokenExpired(string encryptedToken, string saltToDecrypt)
		{
			// Decrypts the whole token only to read its first 8 bytes.
			DateTime expireDate =
				DateTime.FromBinary(BitConverter.ToInt64(
					EncryptionSymmetricHelper.SimpleDecryptWithPassword(
						Convert.FromBase64String(encryptedToken),
						saltToDecrypt), 0));
			return expireDate < DateTime.UtcNow;
		}
	}
}
