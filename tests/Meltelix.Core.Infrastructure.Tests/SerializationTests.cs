/*
 * Checks attribute-driven masking, the masking string extensions, Newtonsoft-based JSON with and
 * without "$type" names, and encryption of [Sensitive] members. Customer and Account carry the
 * marker attributes, and Message with OrderCreated tests type resolution from type names or the
 * MessageType property. KeyProvider keeps versioned keys in memory, so SensitiveDataProtector can
 * be followed through a key rotation: data protected before the rotation must still read back
 * afterwards.
 */
using Meltelix.Core.Infrastructure.Masking;
using Meltelix.Core.Infrastructure.Security;
using Meltelix.Core.Infrastructure.Serializers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Meltelix.Core.Infrastructure.Tests;

public class SerializationTests
{
    public class Customer
    {
        [EmailMasking]
        public string Email { get; set; }

        /// <summary>
        /// The argument names the property that receives the masked card.
        /// </summary>
        [CreditCardMasking("CardMasked")]
        public string Card { get; set; }

        public string CardMasked { get; set; }

        [MaskAllCharacter]
        public string Secret { get; set; }
    }

    [Sensitive]
    public class Account
    {
        public string Owner { get; set; }

        [Sensitive]
        public string Pin { get; set; }
    }

    public class Message
    {
        public string MessageType { get; set; }
    }

    public class OrderCreated : Message
    {
        public int OrderId { get; set; }
    }

    [Fact]
    public async Task MaskerMasksMarkedProperties()
    {
        // Attributes decide which members are masked.
        var masked = await new Masker().Mask(new Customer { Email = "johnsmith@example.com", Card = "4111 1111 1111 1234", Secret = "abc" });

        // The local part keeps its first and last letters and the domain keeps its first letter
        // and suffix: nine letters give j, 7 stars, h.
        Assert.Equal("j*******h@e******.com", masked.Email);
        Assert.Equal("XXXX-XXXX-XXXX-1234", masked.CardMasked);
        // The raw card is cleared once its masked form is written to CardMasked.
        Assert.Null(masked.Card);
        Assert.Equal("XXX", masked.Secret);
        // Masking can't be reversed, so UnMask throws.
        await Assert.ThrowsAsync<NotSupportedException>(() => new Masker().UnMask(masked));
    }

    [Fact]
    public void MaskingExtensions()
    {
        Assert.Equal("j*******h@e******.com", "johnsmith@example.com".MaskEmail());
        // A shorter address comes out fully starred around its separators.
        Assert.Equal("*@*.*", "joe@example.com".MaskEmail());
        // Only the last four digits survive, in dashed groups of four.
        Assert.Equal("XXXX-XXXX-XXXX-1234", "4111-1111-1111-1234".MaskCreditCard());
        // Separators are kept and every other character becomes X.
        Assert.Equal("XX-XX", "ab-cd".MaskAllCharacter());
        // Twelve letters give eight X's, so the output length is capped.
        Assert.Equal("XXXXXXXX", "abcdefghijkl".MaskAllCharacter());
    }

    [Fact]
    public void JsonTextWithAndWithoutTypeNames()
    {
        var serializer = new JsonTextSerializer();
        var order = new OrderCreated { MessageType = "Shop.Orders.OrderCreated, Shop", OrderId = 7 };

        // Type names are embedded by default; false leaves them out.
        var typed = serializer.Serialize(order);
        var plain = serializer.Serialize(order, false);
        var untyped = "{\"MessageType\":\"Shop.Orders.OrderCreated, Shop\",\"OrderId\":7}";

        Assert.Contains("\"$type\"", typed);
        Assert.DoesNotContain("$type", plain);
        Assert.Equal(7, Assert.IsType<OrderCreated>(serializer.Deserialize(typed)).OrderId);
        Assert.Equal(7, serializer.Deserialize<OrderCreated>(untyped, null, false).OrderId);
        // With no "$type", the concrete class is found from the MessageType property under the
        // Message base type.
        Assert.Equal(7, Assert.IsType<OrderCreated>(serializer.Deserialize(untyped, typeof(Message), null, false)).OrderId);
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() => serializer.Deserialize("{not json"));
        // A MessageType naming no known class gives null rather than an exception.
        Assert.Null(serializer.Deserialize("{\"MessageType\":\"Shop.Orders.NeverDefinedMessage, Shop\"}", typeof(Message), null, false));
    }

    [Fact]
    public void TypeNamesBindOnlyToDataTypes()
    {
        var serializer = new JsonTextSerializer();
        // Both the list and its elements are written with type names.
        var messages = serializer.Serialize(new List<Message> { new OrderCreated { OrderId = 7 } });

        Assert.Equal(7, Assert.IsType<OrderCreated>(Assert.IsType<List<Message>>(serializer.Deserialize(messages))[0]).OrderId);
        // A "$type" naming a type outside the allowed data types is refused.
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() =>
            serializer.Deserialize("{\"$type\":\"System.Text.StringBuilder, System.Private.CoreLib\"}"));
    }

    [Fact]
    public void SensitiveMembersAreEncryptedWithTheKey()
    {
        var serializer = new JsonTextSerializer();

        // The second argument is the key for [Sensitive] members; Owner is not marked and stays
        // plain.
        var json = serializer.Serialize(new Account { Owner = "ann", Pin = "1234" }, "key-1");
        var account = serializer.Deserialize<Account>(json, "key-1");

        Assert.DoesNotContain("1234", json);
        Assert.Contains("ann", json);
        Assert.Equal("1234", account.Pin);
        // Without the key, Pin is left as ciphertext.
        Assert.NotEqual("1234", serializer.Deserialize<Account>(json).Pin);
    }

    [Fact]
    public void SensitiveMembersAreFoundUnderCamelCaseNames()
    {
        var camelCase = new CamelCaseNamingStrategy();
        // Both resolvers must find the sensitive member under its camel-case name "pin".
        var protect = new JsonSerializerSettings { ContractResolver = new SensitiveDataProtectionContractResolver("key-3") { NamingStrategy = camelCase } };
        var unprotect = new JsonSerializerSettings { ContractResolver = new SensitiveDataUnProtectionContractResolver("key-3") { NamingStrategy = camelCase } };

        var json = JsonConvert.SerializeObject(new Account { Owner = "ann", Pin = "1234" }, protect);
        var account = JsonConvert.DeserializeObject<Account>(json, unprotect);
        // Serializing again through the unprotect resolver must not throw.
        JsonConvert.SerializeObject(account, unprotect);

        Assert.Contains("\"pin\"", json);
        Assert.DoesNotContain("1234", json);
        Assert.Equal("1234", account.Pin);
    }

    private class KeyProvider : ISensitiveDataKeyProvider
    {
        public List<SensitiveDataKey> Keys { get; } = new();

        public Task<SensitiveDataKey> AddKeyAsync(string encryptionKey, string masterKey = null) =>
            AddKeyAsync(Guid.Empty, 0, encryptionKey, masterKey);

        public Task<SensitiveDataKey> AddKeyAsync(Guid tenantId, int productId, string key, string masterKey = null)
        {
            // Versions count every stored key, across all tenants.
            var added = new SensitiveDataKey { TenantId = tenantId, ProductId = productId, Key = key, Version = Keys.Count + 1 };
            Keys.Add(added);
            return Task.FromResult(added);
        }

        public Task<SensitiveDataKey> GetLatestKeyAsync(Guid tenantId, int productId, string masterKey = null) =>
            Task.FromResult(Keys.LastOrDefault(k => k.TenantId == tenantId && k.ProductId == productId));

        public Task<SensitiveDataKey> GetPreviousKey(Guid tenantId, int productId, int currentVersion, string masterKey = null) =>
            Task.FromResult(Keys.LastOrDefault(k => k.TenantId == tenantId && k.ProductId == productId && k.Version < currentVersion));

        public Task<SensitiveDataKey> GetLatestKeyAsync() => Task.FromResult(Keys.LastOrDefault());

        public Task<SensitiveDataKey> GetPreviousKey(int currentVersion) =>
            Task.FromResult(Keys.LastOrDefault(k => k.Version < currentVersion));
    }

    [Fact]
    public async Task ProtectorEncryptsWithTheTenantsLatestKey()
    {
        var tenant = Guid.NewGuid();
        var keys = new KeyProvider();
        var protector = new SensitiveDataProtector(keys, new JsonTextSerializer());
        await keys.AddKeyAsync(tenant, 3, "version-1");
        // Protected under version-1, before the rotation below.
        var rotatedPayload = await protector.ProtectAndSerialize(new Account { Pin = "5555" }, tenant, 3);
        await keys.AddKeyAsync(tenant, 3, "version-2");

        var protectedAccount = await protector.Protect(new Account { Pin = "9999" }, tenant, 3);
        var payload = await protector.ProtectAndSerialize(new Account { Owner = "ann", Pin = "1234" }, tenant, 3);

        // Direct decryption with version-2 shows Protect used the newest key.
        Assert.Equal("9999", protectedAccount.Pin.SimpleDecryptWithPassword("version-2", 0, true));
        Assert.Equal("9999", (await protector.Unprotect(protectedAccount, tenant, 3)).Pin);
        Assert.DoesNotContain("1234", payload);
        Assert.Equal("1234", (await protector.DeserializeAndUnprotect<Account>(payload, tenant, 3)).Pin);
        // Data from before the rotation still reads back, so unprotecting must reach older key
        // versions.
        Assert.Equal("5555", (await protector.DeserializeAndUnprotect<Account>(rotatedPayload, tenant, 3)).Pin);
        // A tenant with no key at all makes protection fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => protector.ProtectAndSerialize(new Account(), Guid.NewGuid(), 3));

        // false leaves out type names, so the target type is passed when reading.
        var untypedPayload = await protector.ProtectAndSerialize(new Account { Pin = "4321" }, tenant, 3, false);
        Assert.Equal("4321", Assert.IsType<Account>(await protector.DeserializeAndUnprotect(untypedPayload, typeof(Account), tenant, 3)).Pin);
    }
}
