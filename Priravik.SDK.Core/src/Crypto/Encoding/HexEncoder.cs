using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Encoding;

/// <summary>
/// Lowercase hex, the form keys, control keys and protocol fields travel in.
/// </summary>
public static class HexEncoder
{
    public static string Encode(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static byte[] Decode(string hex)
    {
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            throw new ValidationException("Invalid hex string", ErrorCodes.Cy4InvalidHex);
        }
    }
}
