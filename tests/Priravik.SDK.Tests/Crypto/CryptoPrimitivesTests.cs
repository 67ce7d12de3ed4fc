/*
 * Unit tests of the SDK's low-level cipher and value-format code, run with no server. Fixed or
 * random bytes go through SivCipher, AesGcmCipher and AtomicLevelEncryption and must come back
 * unchanged, while any altered byte or over-long input must throw. The nomadic wrapper is built,
 * parsed and CRC-checked. Nle's recovery is checked where the sums wrap past the top of the
 * integer.
 */
using System.Security.Cryptography;
using Priravik.SDK.Core;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Crypto.Algorithms;
using Priravik.SDK.Crypto.Operations;

namespace Priravik.SDK.Tests.Crypto;

public class CipherTests
{
    /// <summary>
    /// Static, so one random key per test run is shared by every test of the class; its 100 bytes
    /// match the largest pad input below.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(100);
    private static readonly byte[] Value = "4111 1111 1111 1111"u8.ToArray();

    [Fact]
    public void TamperedByteFailsSAndG()
    {
        var siv = SivCipher.Encrypt(Value, Key);
        // Equal ciphertexts from the same value and key show that SivCipher encryption is
        // deterministic.
        Assert.Equal(siv, SivCipher.Encrypt(Value, Key));
        Assert.Equal(Value, SivCipher.Decrypt(siv, Key));

        var gcm = AesGcmCipher.Encrypt(Value, Key);
        Assert.Equal(Value, AesGcmCipher.Decrypt(gcm, Key));

        // Flipping the lowest bit of the last byte must make both decryptions throw
        // CryptoException instead of returning altered plaintext.
        siv[^1] ^= 1;
        gcm[^1] ^= 1;
        Assert.Throws<CryptoException>(() => SivCipher.Decrypt(siv, Key));
        Assert.Throws<CryptoException>(() => AesGcmCipher.Decrypt(gcm, Key));
    }

    [Fact]
    public void OneTimePadTakesOneToOneHundredBytes()
    {
        // The accepted range is 1 to 100 bytes: empty and 101 bytes fail, 100 passes.
        Assert.False(AtomicLevelEncryption.ValidateByteLength([]));
        Assert.True(AtomicLevelEncryption.ValidateByteLength(new byte[100]));
        Assert.False(AtomicLevelEncryption.ValidateByteLength(new byte[101]));

        var data = RandomNumberGenerator.GetBytes(100);
        var encrypted = AtomicLevelEncryption.Encrypt(data, Key);
        Assert.Equal(100, encrypted.Length);
        Assert.Equal(data, AtomicLevelEncryption.Decrypt(encrypted, Key));
        // Encrypt itself refuses the 101-byte input, not only ValidateByteLength.
        Assert.Throws<CryptoException>(() => AtomicLevelEncryption.Encrypt(new byte[101], Key));
    }
}

public class NomadicWrapperTests
{
    private const string KeyId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private static readonly string Data = new('a', 10);
    /// <summary>
    /// 64 characters, the length ParseEncryptedValue splits off the end as the Hmac.
    /// </summary>
    private static readonly string Tag = new('b', 64);

    [Fact]
    public void ParsesWrappedValue()
    {
        var wrapped = NomadicEncryption.WrapNomadic(Data + Tag, KeyId, "G", "H", "3", true, "1");
        // The tag is still split off although the second argument is false, because the value
        // carries its own wrapper.
        var parts = NomadicEncryption.ParseEncryptedValue(wrapped, false, "None");

        Assert.Equal(("1", KeyId, "G", "H", "3"), (parts.Version, parts.KeyId, parts.Security, parts.Encoding, parts.Protection));
        Assert.Equal(Data, parts.Data);
        Assert.Equal(Tag, parts.Hmac);
        Assert.True(NomadicEncryption.CrcCheck(parts));
    }

    [Fact]
    public void ParsesBareValue()
    {
        // A bare value with true loses its last 64 characters to Hmac; with no header there is no
        // KeyId or Crc.
        var withTag = NomadicEncryption.ParseEncryptedValue(Data + Tag, true, "H");
        Assert.Equal((Data, Tag), (withTag.Data, withTag.Hmac));
        Assert.Null(withTag.KeyId);
        Assert.Null(withTag.Crc);

        var bare = NomadicEncryption.ParseEncryptedValue(Data, false, "H");
        Assert.Equal(Data, bare.Data);
        Assert.Null(bare.Hmac);
    }

    [Fact]
    public void ChangedHeaderFailsCrc()
    {
        var wrapped = NomadicEncryption.WrapNomadic(Data + Tag, KeyId, "G", "H", "3", true, "1");
        // Changes only the security field of the header, assuming colon-separated fields; the
        // parse still succeeds, but the CRC no longer matches.
        var tampered = wrapped.Replace(":G:", ":S:");
        Assert.False(NomadicEncryption.CrcCheck(NomadicEncryption.ParseEncryptedValue(tampered, true, "H")));
    }
}

public class NleTests
{
    [Fact]
    public void RecoverWrapsAround()
    {
        // 42 + (2^64 − 6) + 3 wraps to 39, so databaseSum is smaller than value and Recover must
        // undo the overflow.
        const ulong value = 42, keySum = ulong.MaxValue - 5, controlSum = 3;
        var databaseSum = unchecked(value + keySum + controlSum);
        Assert.True(databaseSum < value);
        Assert.Equal(value, Nle.Recover(databaseSum, keySum, controlSum, 64));

        // Under exponent 8, 3 - 250 - 10 = -257, which is 255 modulo 256.
        Assert.Equal(255UL, Nle.Recover(3, 250, 10, 8));
        // An exponent of 65 is past the 64 bits a ulong holds.
        Assert.Throws<ValidationException>(() => Nle.Reduce(1, 65));
    }
}
