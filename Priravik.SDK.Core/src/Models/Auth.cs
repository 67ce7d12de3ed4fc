using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// The activation request: the account and password hashes, and the client's ML-KEM public key
/// under which the service encapsulates the secret that protects the returned keys.
/// </summary>
public class ActivateClientParams
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("activation_id")]
    public string? ActivationId { get; set; }

    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; set; } = string.Empty;

    [JsonPropertyName("account")]
    public string Account { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Hex of the client's ML-KEM encapsulation key.
    /// </summary>
    [JsonPropertyName("k_pu")]
    public string KPu { get; set; } = string.Empty;
}

/// <summary>
/// The encrypted activation reply: the ML-KEM ciphertext, and the AES-GCM nonce and data
/// (ciphertext followed by its 16-byte tag), all hex.
/// </summary>
public class ActivateClientInnerResponse
{
    [JsonPropertyName("ct")]
    public string Ct { get; set; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// The protocol keys an activation returns; which of them are set depends on the protocol version.
/// </summary>
public class ActivateClientResponseKeys
{
    [JsonPropertyName("server_rsa_verifying_key")]
    public string? ServerRsaVerifyingKey { get; set; }

    [JsonPropertyName("client_rsa_signing_key")]
    public string? ClientRsaSigningKey { get; set; }

    [JsonPropertyName("server_dilithium_verifying_key")]
    public string? ServerDilithiumVerifyingKey { get; set; }

    [JsonPropertyName("client_dilithium_signing_key")]
    public string? ClientDilithiumSigningKey { get; set; }

    [JsonPropertyName("server_encapsulating_key")]
    public string? ServerEncapsulatingKey { get; set; }

    [JsonPropertyName("client_decapsulating_key")]
    public string? ClientDecapsulatingKey { get; set; }

    [JsonPropertyName("totp_seed")]
    public string? TotpSeed { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("salt")]
    public string? Salt { get; set; }
}

/// <summary>
/// The decrypted protocol keys together with the encrypted reply they came from.
/// </summary>
public class ActivateClientResponse : ActivateClientResponseKeys
{
    [JsonPropertyName("ct")]
    public string Ct { get; set; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// Starts a reset by email; only accounts whose name is an email address can use it.
/// </summary>
public class InitiatePasswordResetParams
{
    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }

    /// <summary>
    /// Null or empty falls back to the configured org id.
    /// </summary>
    [JsonPropertyName("org_id")]
    public string? OrgId { get; set; }

    [JsonPropertyName("email_address")]
    public string? EmailAddress { get; set; }
}

/// <summary>
/// Completes a reset with the token the reset email carried.
/// </summary>
public class ConfirmPasswordResetParams
{
    [JsonPropertyName("account")]
    public string Account { get; set; } = string.Empty;

    /// <summary>
    /// The new password as a hash, never in cleartext.
    /// </summary>
    [JsonPropertyName("password_hash")]
    public string PasswordHash { get; set; } = string.Empty;

    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;
}
