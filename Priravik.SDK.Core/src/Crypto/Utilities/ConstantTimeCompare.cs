using System.Security.Cryptography;

namespace Priravik.SDK.Crypto.Utilities;

/// <summary>
/// Compares tags in time that does not depend on where they differ.
/// </summary>
public static class ConstantTimeCompare
{
    public static bool ConstantTimeArrayCompare(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);
}
