using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Core.Validation;

/// <summary>
/// Checks on hex-encoded key material.
/// </summary>
internal static class HexValidation
{
    /// <summary>
    /// Throws unless <paramref name="value"/> is exactly <paramref name="length"/> hex characters.
    /// </summary>
    public static void ValidateLength(string value, int length, string name)
    {
        if (value.Length != length || !value.All(char.IsAsciiHexDigit))
            throw new ValidationException($"{name} must be {length} hex characters.", ErrorCodes.Cy4InvalidHex);
    }
}
