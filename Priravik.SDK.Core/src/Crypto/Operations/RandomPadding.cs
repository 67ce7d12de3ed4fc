using System.Security.Cryptography;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Operations;

/// <summary>
/// Hides a value's exact length: a length byte n (0 to 15) and n padding bytes go before the data.
/// </summary>
public static class RandomPadding
{
    /// <summary>The padding that key material selects (at least 16 bytes of it).</summary>
    public static byte[] PaddingMaterialFromKey(byte[] material)
    {
        var length = material[0] % 16;
        return [(byte)length, .. material.AsSpan(1, length)];
    }

    /// <summary>Prepends the given padding, or random padding when none is given.</summary>
    public static byte[] PrependRandomPadding(byte[] data, byte[]? material) =>
        [.. material ?? PaddingMaterialFromKey(RandomNumberGenerator.GetBytes(16)), .. data];

    /// <summary>
    /// The layout is read per nomadic version; every version so far, and bare values, share this one.
    /// </summary>
    public static byte[] RemoveRandomPadding(byte[] data, string? version)
    {
        if (data[0] > 15 || data[0] >= data.Length)
            throw new CryptoException("Decryption failed: invalid padding");
        return data[(data[0] + 1)..];
    }
}
