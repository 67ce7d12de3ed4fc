using System.Security.Cryptography;

namespace Priravik.SDK.Crypto.Hashing;

/// <summary>
/// The checksum of encrypted values: HMAC-SHA256, a 32-byte tag.
/// </summary>
public static class HmacCalculator
{
    public static byte[] ComputeHmacArray(byte[] data, byte[] key) => HMACSHA256.HashData(key, data);
}
