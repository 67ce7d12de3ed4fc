using System.Security.Cryptography;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Algorithms;

/// <summary>
/// Security A (only with the single-use ALE keys): a one-time pad drawn from the diversified key. The
/// pad is as long as a key, 100 bytes, so longer data and empty data do not qualify.
/// </summary>
public static class AtomicLevelEncryption
{
    private const int PadLength = 100;

    public static bool ValidateByteLength(byte[] data) => data.Length is > 0 and <= PadLength;

    public static byte[] Encrypt(byte[] data, byte[] key)
    {
        if (!ValidateByteLength(data))
            throw new CryptoException($"ALE data must be 1 to {PadLength} bytes");
        var pad = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, data.Length, info: "ale"u8.ToArray());
        for (var i = 0; i < pad.Length; i++)
            pad[i] ^= data[i];
        return pad;
    }

    /// <summary>XOR with the same pad undoes the encryption.</summary>
    public static byte[] Decrypt(byte[] data, byte[] key) => Encrypt(data, key);
}
