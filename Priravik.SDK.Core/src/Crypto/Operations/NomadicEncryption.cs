using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Crypto.Operations;

/// <summary>
/// The nomadic wrapper, which makes a value self-describing:
/// <c>cy4:{version}:{security}:{encoding}:{protection}:{checksum 1|0}:{key id}:{crc32}:{data}{hmac}</c>.
/// The data comes last, so a ':' inside data under encoding None does not disturb the parse.
/// </summary>
public static class NomadicEncryption
{
    private const string Prefix = "cy4:";

    public static string WrapNomadic(
        string value, string keyId, string security, string encoding, string protection, bool includeChecksum, string version)
    {
        var checksumFlag = includeChecksum ? "1" : "0";
        var crc = Crc(version, security, encoding, protection, checksumFlag, keyId, value);
        return $"{Prefix}{version}:{security}:{encoding}:{protection}:{checksumFlag}:{keyId}:{crc}:{value}";
    }

    /// <summary>
    /// Splits a wrapped value into its fields. A bare value yields only Data and, when the caller
    /// says it carries a checksum, Hmac.
    /// </summary>
    public static EncryptedValue ParseEncryptedValue(string value, bool includeChecksum, string encoding)
    {
        if (value.StartsWith(Prefix, StringComparison.Ordinal) && value.Split(':', 9) is { Length: 9 } p)
        {
            var (wrappedData, wrappedHmac) = SplitTag(p[8], p[5] == "1", p[3]);
            return new EncryptedValue
            {
                Version = p[1], Security = p[2], Encoding = p[3], Protection = p[4],
                KeyId = p[6], Crc = p[7], Data = wrappedData, Hmac = wrappedHmac
            };
        }

        var (data, hmac) = SplitTag(value, includeChecksum, encoding);
        return new EncryptedValue { Data = data, Hmac = hmac };
    }

    public static bool CrcCheck(EncryptedValue value) =>
        value.Crc == Crc(value.Version, value.Security, value.Encoding, value.Protection,
            value.Hmac != null ? "1" : "0", value.KeyId, value.Data + value.Hmac);

    /// <summary>
    /// The HMAC-SHA256 tag is the last 32 bytes: 64 characters under H, 32 otherwise. A value too short
    /// to hold it becomes all tag, so its check fails instead of being skipped.
    /// </summary>
    private static (string Data, string? Hmac) SplitTag(string text, bool hasTag, string encoding)
    {
        if (!hasTag)
            return (text, null);
        var split = Math.Max(0, text.Length - (encoding == EncodingType.H.ToValue() ? 64 : 32));
        return (text[..split], text[split..]);
    }

    private static string Crc(params string?[] fields)
    {
        // CRC-32 (IEEE 802.3) over the UTF-8 of the fields joined by ':'.
        var crc = ~0u;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(string.Join(':', fields)))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return (~crc).ToString("x8");
    }
}
