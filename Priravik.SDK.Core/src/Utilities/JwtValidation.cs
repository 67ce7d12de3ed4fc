using System.Buffers.Text;
using System.Text.Json;

namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Reads claims from a JWT payload without verifying the signature: the server checks the token,
/// the client only uses its claims as hints (expiry, version, identity, batch sizes).
/// </summary>
public static class JwtValidation
{
    /// <summary>
    /// True when the expiry falls within <paramref name="marginSeconds"/> from now; no expiry counts
    /// as expired.
    /// </summary>
    public static bool HasExpired(DateTimeOffset? expiry, int marginSeconds = 0)
        => expiry is not { } at || DateTimeOffset.UtcNow.AddSeconds(marginSeconds) >= at;

    /// <summary>
    /// The expiry from the <c>exp</c> claim (seconds since the epoch).
    /// </summary>
    public static DateTimeOffset? Expiry(string? token)
        => Claim(token, "exp") is { ValueKind: JsonValueKind.Number } exp && exp.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    /// <summary>
    /// The CSA version the issuing cell reports in the <c>csa_version</c> claim.
    /// </summary>
    public static string? CsaVersion(string? token) => ClaimString(token, "csa_version");

    /// <summary>
    /// Who the token speaks for, from the <c>account_id</c>, <c>signing_authority_id</c> and
    /// <c>signing_authority_url</c> claims.
    /// </summary>
    public static (string? AccountId, string? SigningAuthorityId, string? SigningAuthorityUrl) TokenIdentity(string? token)
        => (ClaimString(token, "account_id"), ClaimString(token, "signing_authority_id"), ClaimString(token, "signing_authority_url"));

    /// <summary>
    /// A positive integer limit from the named claim, or <paramref name="fallback"/> when the claim
    /// is absent or not a positive integer.
    /// </summary>
    public static int TokenBatchSize(string? token, string claim, int fallback)
        => Claim(token, claim) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var size) && size > 0
            ? size
            : fallback;

    private static string? ClaimString(string? token, string name)
        => Claim(token, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static JsonElement? Claim(string? token, string name)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
            return null;
        try
        {
            using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var value)
                ? value.Clone()
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // A token that cannot be read has no claims; the server remains the judge of it.
            return null;
        }
    }
}
