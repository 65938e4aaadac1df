/*
 * Produces random salts and keys, salted hashes, short URL-safe digests and HMAC-SHA256 codes,
 * each returned as Base64 text. ToHash hashes the UTF-8 text with the salt appended, then appends
 * the same salt after the digest, so a caller who knows the digest length can read the salt back
 * from the tail. GenerateEncryptionKey is only a Base64 wrapper over GenerateSalt.
 */
using System.Text;
using System.Security.Cryptography;

namespace Meltelix.Core.Infrastructure.Security;


public static class HashHelperExtension
{
    public static string GenerateEncryptionKey(int minSaltLength = 6, int maxSaltLength = 12)
    {
        return Convert.ToBase64String(GenerateSalt(minSaltLength, maxSaltLength));
    }

    public static byte[] GenerateSalt(int minSaltLength = 6, int maxSaltLength = 12)
    {
        // Random.Next excludes its upper bound, so the defaults give 6 to 11 bytes; the byte
        // values themselves come from the cryptographic provider.
        int saltLength = new Random().Next(minSaltLength, maxSaltLength);
        using var rng = new RNGCryptoServiceProvider();
        var saltBytes = new byte[saltLength];
        rng.GetBytes(saltBytes);

        return saltBytes;
    }

    public static string ToHash(this string textToBeHashed, byte[] saltBytes = default,
        HashAlgorithm hashAlgorithm = HashAlgorithm.Sha512)
    {
        ThrowException.IfNullOrWhiteSpace(textToBeHashed);
        var textBytes = Encoding.UTF8.GetBytes(textToBeHashed);

        // A null or default salt gives length 0, so the text is hashed alone and the output is
        // just the digest.
        int saltLength = saltBytes != null ? saltBytes.Length : 0;

        var plainTextWithSaltBytes =
            new byte[textBytes.Length + saltLength];

        for (var i = 0; i < textBytes.Length; i++)
        {
            plainTextWithSaltBytes[i] = textBytes[i];
        }

        if (saltLength > 0)
        {
            for (var i = 0; i < saltLength; i++)
            {
                plainTextWithSaltBytes[textBytes.Length + i] = saltBytes[i];
            }
        }

        System.Security.Cryptography.HashAlgorithm hashing;
        // Any enum value other than the three SHA cases falls through to the default branch.
        switch (hashAlgorithm)
        {
            case HashAlgorithm.Sha256:
                hashing = new SHA256Managed();
                break;
            case HashAlgorithm.Sha384:
                hashing = new SHA384Managed();
                break;
            case HashAlgorithm.Sha512:
                hashing = new SHA512Managed();
                break;
            default:
                // for backward compatibility
                hashing = new MD5CryptoServiceProvider();
                break;
        }
        var hash = hashing.ComputeHash(plainTextWithSaltBytes);
        hashing.Dispose();

        // The output layout is digest then salt, so SHA-512 with an 8-byte salt gives 72 bytes
        // before Base64.
        var hashWithSaltBytes = new byte[hash.Length + saltLength];

        for (var i = 0; i < hash.Length; i++)
        {
            hashWithSaltBytes[i] = hash[i];
        }

        if (saltLength > 0)
        {
            for (var i = 0; i < saltLength; i++)
            {
                hashWithSaltBytes[hash.Length + i] = saltBytes[i];
            }
        }

        return Convert.ToBase64String(hashWithSaltBytes);
    }

    public static string ToSmallestUniqueString(this string inputString)
    {
        using var md5 = MD5.Create();
        // The 16 MD5 bytes become 24 Base64 chars ending in "=="; mapping '+' and '/' and trimming
        // the padding leaves 22 URL-safe chars.
        return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(inputString)))
            .Replace('+', '-').Replace('/', '_')
            .TrimEnd('=');
    }
        
    public static string GenerateHmacSecretCode(this string message, string secretKey)
    {
        var encoding = Encoding.UTF8;
        // The key and the message are both UTF-8 encoded, and the 32-byte MAC becomes 44 Base64
        // chars.
        using var cryptographer = new HMACSHA256(encoding.GetBytes(secretKey));
        return Convert.ToBase64String(cryptographer.ComputeHash(encoding.GetBytes(message)));
    }
}
