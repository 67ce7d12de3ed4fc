using System.Security.Cryptography;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Crypto.Encoding;

namespace Priravik.SDK.Crypto.Algorithms;

/// <summary>
/// The built-in diversification: HKDF-SHA256 of the key, salted with the control key, for the value's
/// key id, security, encoding and protection.
/// </summary>
public static class KeyDiversifier
{
    public static byte[] Diversify(byte[] key, string controlKeyHex, DiversifyContext context)
    {
        // The context fields are joined without separators, in the order KeyCacheCrypto uses.
        var info = System.Text.Encoding.UTF8.GetBytes($"{context.KeyId}{context.Security}{context.Encoding}{context.Protection}");
        // 100 bytes, the length of a key and of the one-time pad under security A.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 100, HexEncoder.Decode(controlKeyHex), info);
    }
}
