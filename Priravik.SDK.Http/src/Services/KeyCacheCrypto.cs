using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Crypto.Encoding;

namespace Priravik.SDK.Http.Services;

/// <summary>
/// Holds a key-diversification delegate whose fixed salt is shared by every derivation.
/// </summary>
internal static class KeyCacheCrypto
{
    // Domain-separation salt.
    internal static readonly string HkdfSaltHex =
        HexEncoder.Encode(Encoding.UTF8.GetBytes("priravik-key-cache-v1"));

    internal static readonly DiversifyFn Diversify = (cy4Key, context) =>
    {
        var salt = HexEncoder.Decode(HkdfSaltHex);
        // The key id, security, encoding and protection values are joined into the HKDF info, so
        // changing any one of them gives a different derived key.
        var info = Encoding.UTF8.GetBytes($"{context.KeyId}{context.Security}{context.Encoding}{context.Protection}");
        // HKDF with SHA-256 stretches the input key to 100 bytes; the work runs synchronously, so
        // the result comes back as an already completed task.
        return Task.FromResult(HKDF.DeriveKey(HashAlgorithmName.SHA256, cy4Key, 100, salt, info));
    };
}
