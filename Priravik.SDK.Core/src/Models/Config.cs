using System.Text.Json.Serialization;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Where and as whom the SDK talks to CSA. Account and Password hold hashes, never cleartext.
/// </summary>
public class SdkConfig
{
    public string ApiEndpoint { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? OrgId { get; set; }
    public ProtocolVersion? ProtocolVersion { get; set; }
    public ResponseErrorMode? ResponseErrorMode { get; set; }
    public SdkEnvironment? Environment { get; set; }
}

/// <summary>
/// Settings of the running environment, as <see cref="EnvironmentDetector"/> finds them.
/// </summary>
public class SdkEnvironment
{
    /// <summary>
    /// How long to wait after a request before polling its response endpoint.
    /// </summary>
    public int ResponseEndpointDelayMilliseconds { get; set; }
}

/// <summary>
/// The session: API token, activation id and protocol keys.
/// </summary>
public class SdkState
{
    private string _token = string.Empty;

    /// <summary>
    /// Raised after every change of <see cref="Token"/>, so caches bound to the token's identity
    /// can rebind.
    /// </summary>
    public event Action? TokenChanged;

    public string Token
    {
        get => _token;
        set
        {
            if (_token == value)
                return;
            _token = value;
            // The expiry follows the token, so clearing the token also clears its expiry and the
            // next call fetches a new one.
            TokenExpiry = JwtValidation.Expiry(value);
            TokenChanged?.Invoke();
        }
    }

    /// <summary>
    /// The expiry from the token's <c>exp</c> claim; null for an empty or unreadable token.
    /// </summary>
    public DateTimeOffset? TokenExpiry { get; private set; }

    public string ActivationId { get; set; } = string.Empty;
    public ProtocolKeys? ProtocolKeys { get; set; }
}

/// <summary>
/// Optional behaviours of the SDK, set through the builder.
/// </summary>
public class SdkOptions
{
    public string? ControlKey { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
    public Schema? Schema { get; set; }
    public TokenRefreshPolicy? AutoRefresh { get; set; }
    public RegionalRetryPolicy? RegionalRetry { get; set; }
    public AdaptiveDelayPolicy? AdaptiveDelay { get; set; }

    /// <summary>
    /// The key that encrypts the session key cache; without it cached keys are kept as plaintext.
    /// </summary>
    public string? KeyCacheEncryptionKeyId { get; set; }
}

/// <summary>
/// Proactive token refresh: a token that expires within the margin is replaced before a request.
/// </summary>
public class TokenRefreshPolicy
{
    public int MarginSeconds { get; set; } = 60;
}

/// <summary>
/// Failover to other CSA regions when the default endpoint times out (408) or cannot be reached.
/// </summary>
public class RegionalRetryPolicy
{
    /// <summary>
    /// Region names tried in order after the default endpoint; empty means no failover.
    /// </summary>
    public List<string> Regions { get; set; } = new();

    /// <summary>
    /// Timeout of each attempt. Null leaves the default endpoint on the handler's own timeout and
    /// gives a regional attempt 8 seconds.
    /// </summary>
    public TimeSpan? AttemptTimeout { get; set; }
}

/// <summary>
/// The regional retry state kept in storage, tied to the token it was learned under.
/// </summary>
public class PersistedRegionalRetryState
{
    /// <summary>
    /// A fingerprint of the token, so state learned under another token is not reused.
    /// </summary>
    [JsonPropertyName("token_hash")]
    public string? TokenHash { get; set; }

    /// <summary>
    /// The region the default endpoint last answered from.
    /// </summary>
    [JsonPropertyName("default_region")]
    public string? DefaultRegion { get; set; }

    /// <summary>
    /// The region that last won a failover; later calls go there first.
    /// </summary>
    [JsonPropertyName("pinned_region")]
    public string? PinnedRegion { get; set; }
}

/// <summary>
/// What the SDK knows about its current token.
/// </summary>
public record TokenInfo(DateTimeOffset Expiry);

/// <summary>
/// Options of the stream conversions.
/// </summary>
public class StreamOptions
{
    /// <summary>
    /// Records converted per batch; null uses the service's default.
    /// </summary>
    public int? BatchSize { get; set; }

    /// <summary>
    /// Receives the running total of records written after each batch.
    /// </summary>
    public Action<int>? OnProgress { get; set; }
}
