/*
 * Round-trips password-based encryption for strings and bytes, then checks the hash, salt, key,
 * HMAC, password, shift-cipher and token helpers against sizes and values worked out by hand.
 * Failure cases cover wrong passwords, altered ciphertext, bad Base64 and too-short input, with
 * the flag argument choosing between a null result and a thrown CryptographicException.
 */
using System.Security.Cryptography;
using Meltelix.Core.Infrastructure.Security;
using HashAlgorithm = Meltelix.Core.Infrastructure.Security.HashAlgorithm;

namespace Meltelix.Core.Infrastructure.Tests;

public class SecurityTests
{
    [Fact]
    public void SymmetricEncryptionRoundTripsStringsAndBytes()
    {
        var cipherText = "top secret".SimpleEncryptWithPassword("password1");
        var bytes = new byte[] { 1, 2, 3, 4 };

        // Two encryptions of the same text differ, so each call adds its own randomness.
        Assert.NotEqual("top secret".SimpleEncryptWithPassword("password1"), cipherText);
        // The trailing true makes failures throw, as the wrong-password case below shows; with
        // false they return null.
        Assert.Equal("top secret", cipherText.SimpleDecryptWithPassword("password1", 0, true));
        Assert.Equal(bytes, EncryptionSymmetricHelper.SimpleDecryptWithPassword(EncryptionSymmetricHelper.SimpleEncryptWithPassword(bytes, "pw"), "pw"));
    }

    [Fact]
    public void WrongPasswordOrTamperedTextNeverDecrypts()
    {
        var cipherBytes = Convert.FromBase64String("top secret".SimpleEncryptWithPassword("password1"));
        var cipherText = Convert.ToBase64String(cipherBytes);
        // Flipping one bit 40 bytes from the end must cause decryption to fail.
        cipherBytes[^40] ^= 1;
        var tampered = Convert.ToBase64String(cipherBytes);

        Assert.Null(cipherText.SimpleDecryptWithPassword("password2", 0, false));
        Assert.Null(tampered.SimpleDecryptWithPassword("password1", 0, false));
        Assert.Null("not base64!".SimpleDecryptWithPassword("password1", 0, false));
        Assert.Throws<CryptographicException>(() => cipherText.SimpleDecryptWithPassword("password2", 0, true));
        // A 10-byte input is too short to be ciphertext and throws.
        Assert.Throws<CryptographicException>(() => EncryptionSymmetricHelper.SimpleDecryptWithPassword(new byte[10], "pw"));
    }

    [Fact]
    public void HashesAreSaltedPerAlgorithm()
    {
        var salt = HashHelperExtension.GenerateSalt(8, 9);

        Assert.Equal(8, salt.Length);
        Assert.Equal("text".ToHash(salt), "text".ToHash(salt));
        Assert.NotEqual("text".ToHash(salt), "text".ToHash(HashHelperExtension.GenerateSalt(8, 9)));
        // The default hash is a 64-byte digest followed by the 8 salt bytes.
        Assert.Equal(64 + 8, Convert.FromBase64String("text".ToHash(salt)).Length);
        // Without a salt only the bare digest remains, sized by algorithm: 32, 48 and 16 bytes.
        Assert.Equal(32, Convert.FromBase64String("text".ToHash(null, HashAlgorithm.Sha256)).Length);
        Assert.Equal(48, Convert.FromBase64String("text".ToHash(null, HashAlgorithm.Sha384)).Length);
        Assert.Equal(16, Convert.FromBase64String("text".ToHash(null, HashAlgorithm.Md5)).Length);
        // Matches a plain SHA-256 of the UTF-8 text, with no extra mixing.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData("text"u8)), "text".ToHash(null, HashAlgorithm.Sha256));
        Assert.ThrowsAny<ArgumentException>(() => " ".ToHash());
    }

    [Fact]
    public void KeysUniqueStringsAndHmacCodes()
    {
        Assert.Equal(12, HashHelperExtension.GenerateEncryptionKey(9, 10).Length);
        Assert.Equal(22, "anything".ToSmallestUniqueString().Length);
        // The result is deterministic for a given input.
        Assert.Equal("anything".ToSmallestUniqueString(), "anything".ToSmallestUniqueString());
        // None of 50 sample outputs contains '/', so the result can appear in paths and URLs.
        Assert.DoesNotContain('/', string.Concat(Enumerable.Range(0, 50).Select(i => i.ToString().ToSmallestUniqueString())));
        // Equals HMAC-SHA256 of the text, keyed by the argument, in Base64.
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData("key"u8, "message"u8)), "message".GenerateHmacSecretCode("key"));
    }

    [Fact]
    public void PasswordsMeetTheSymbolQuota()
    {
        // 16 characters with at least 4 taken from the given symbol set.
        var password = PasswordGenerator.GeneratePassword(16, 4, new[] { '#' });

        Assert.Equal(16, password.Length);
        Assert.True(password.Count(c => c == '#') >= 4);
        // Lengths 0 and 129 are rejected, and so is asking for more symbols than characters.
        Assert.Throws<ArgumentException>(() => PasswordGenerator.GeneratePassword(0, 0));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.GeneratePassword(129, 0));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.GeneratePassword(8, 9));
    }

    [Fact]
    public void CypherShiftsEachCharacterClass()
    {
        // Lowercase letters shift by 1, uppercase by 2 and digits by 3, wrapping around: Y+2 gives
        // A, 9+3 gives 2; '-' is left alone.
        var encrypted = CypherHelper.Encrypt("abc-XYZ-789", 1, 2, 3);

        Assert.Equal("bcd-ZAB-012", encrypted);
        Assert.Equal("abc-XYZ-789", CypherHelper.Decrypt(encrypted, 1, 2, 3));
    }

    [Fact]
    public void TokensCarryPayloadAndExpiry()
    {
        var token = TokenHelper.GenerateToken("payload", 1);
        var encrypted = TokenHelper.GenerateEncryptedToken("payload", "salt", 1);

        Assert.False(TokenHelper.TokenExpired(token));
        Assert.Equal("payload", TokenHelper.DecryptToken(encrypted, "salt"));
        Assert.False(TokenHelper.TokenExpired(encrypted, "salt"));
        // A negative lifetime gives a token that is already expired.
        Assert.True(TokenHelper.TokenExpired(TokenHelper.GenerateToken("payload", -1)));
        Assert.True(TokenHelper.TokenExpired(TokenHelper.GenerateEncryptedToken("payload", "salt", -1), "salt"));
        // Decrypting with a different salt throws rather than returning text.
        Assert.Throws<CryptographicException>(() => TokenHelper.DecryptToken(encrypted, "pepper"));
    }
}
