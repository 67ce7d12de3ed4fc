using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Format checks for the hashes and identifiers the service exchanges. Account hashes, org ids and
/// reset tokens are 64 lowercase hex characters (256 bits), password hashes 128 (512 bits), as
/// <see cref="DefaultHashGenerator"/> makes them.
/// </summary>
public static partial class HashGenerators
{
    public static bool ValidateAccountHash(string? value) => value != null && Hex64Regex().IsMatch(value);

    public static bool ValidatePasswordHash(string? value) => value != null && Hex128Regex().IsMatch(value);

    public static bool ValidatePasswordResetToken(string? value) => value != null && Hex64Regex().IsMatch(value);

    public static bool ValidateOrgIdentifier(string? value) => value != null && Hex64Regex().IsMatch(value);

    /// <summary>
    /// True when <paramref name="hash"/> is the SHA-256 of the key's bytes, in hex of either case.
    /// </summary>
    public static bool VerifyKeyHash(string key, string hash)
    {
        try
        {
            return string.Equals(Convert.ToHexString(SHA256.HashData(Convert.FromHexString(key))), hash, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    public static partial Regex EmailRegex();

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Hex64Regex();

    [GeneratedRegex("^[0-9a-f]{128}$")]
    private static partial Regex Hex128Regex();
}
