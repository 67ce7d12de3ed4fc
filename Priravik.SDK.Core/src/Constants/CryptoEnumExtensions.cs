/*
 * Maps each security, protection and encoding level to its wire string and back, throwing
 * ValidationException for any value outside the defined members. A level written by ToValue parses
 * back to the same member, and parsing also accepts the aliases and other spellings.
 */
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Core.Constants;

/// <summary>
/// Converts the crypto levels to and from the string values that wrappers, schemas and the
/// diversification context carry. Parsing accepts the member names (any case) and the values.
/// </summary>
public static class CryptoEnumExtensions
{
    /// <summary>
    /// Aliases share a member's number, so SecurityLevel.None writes as "C" and High writes as "G".
    /// </summary>
    public static string ToValue(this SecurityLevel security) => security switch
    {
        SecurityLevel.S => "S",
        SecurityLevel.C => "C",
        SecurityLevel.A => "A",
        SecurityLevel.G => "G",
        _ => throw new ValidationException($"Invalid security level: {security}")
    };

    /// <summary>
    /// Protection is written as its number, not its name: ProtectionLevel.B (equal to RLE, 2) gives
    /// "2", and a value cast from an int outside 0 to 3 throws.
    /// </summary>
    public static string ToValue(this ProtectionLevel protection) =>
        protection is >= ProtectionLevel.CLE and <= ProtectionLevel.E
            ? ((int)protection).ToString()
            : throw new ValidationException($"Invalid protection level: {protection}");

    public static string ToValue(this EncodingType encoding) => encoding switch
    {
        EncodingType.None => "None",
        EncodingType.H => "H",
        _ => throw new ValidationException($"Invalid encoding type: {encoding}")
    };

    /// <summary>
    /// Upper-casing first makes the match ignore case, so "g", "high" and "High" all give G; a null
    /// string falls to the default arm and throws.
    /// </summary>
    public static SecurityLevel ParseSecurityLevel(this string value) => value?.ToUpperInvariant() switch
    {
        "S" => SecurityLevel.S,
        "C" or "NONE" => SecurityLevel.C,
        "A" => SecurityLevel.A,
        "G" or "HIGH" => SecurityLevel.G,
        _ => throw new ValidationException($"Invalid security level: {value}")
    };

    /// <summary>
    /// Each member accepts its number, its name and its letter alias, so "a", "cle" and "0" all
    /// give CLE.
    /// </summary>
    public static ProtectionLevel ParseProtectionLevel(this string value) => value?.ToUpperInvariant() switch
    {
        "0" or "CLE" or "A" => ProtectionLevel.CLE,
        "1" or "ALE" or "C" => ProtectionLevel.ALE,
        "2" or "RLE" or "B" => ProtectionLevel.RLE,
        "3" or "E" or "STANDARD" => ProtectionLevel.E,
        _ => throw new ValidationException($"Invalid protection level: {value}")
    };

    /// <summary>
    /// Only the two names are accepted here; a numeric form such as "1" throws.
    /// </summary>
    public static EncodingType ParseEncodingType(this string value) => value?.ToUpperInvariant() switch
    {
        "NONE" => EncodingType.None,
        "H" => EncodingType.H,
        _ => throw new ValidationException($"Invalid encoding type: {value}")
    };
}
