using System.Security.Cryptography;
using Priravik.SDK.Core.Constants;

namespace Priravik.SDK.Crypto.Operations;

/// <summary>
/// A nomadic value under a protection that keeps its key across values (CLE, RLE) gets a fresh
/// 16-byte nonce and is encrypted under a field key derived from it, so no two values share a keystream.
/// </summary>
public static class FieldNonce
{
    public static bool UsesFieldNonce(bool nomadic, string protectionValue) =>
        nomadic && (protectionValue == ProtectionLevel.CLE.ToValue() || protectionValue == ProtectionLevel.RLE.ToValue());

    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(16);

    /// <summary>The field key has the key's length, so every cipher sees the same key shape.</summary>
    public static byte[] DeriveFieldKey(byte[] key, byte[] nonce) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, key.Length, nonce, "field"u8.ToArray());
}
