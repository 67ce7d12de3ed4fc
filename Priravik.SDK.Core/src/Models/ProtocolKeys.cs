using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;

namespace Priravik.SDK.Core.Models;
/// <summary>
/// Protocol-specific key material. Each concrete subtype knows its own storage layout
/// and writes itself through <see cref="PersistTo"/>.
/// </summary>
public abstract record ProtocolKeys
{
    /// <summary>
    /// Persists this instance's keys to the given storage provider.
    /// Each concrete subtype knows its own storage layout.
    /// </summary>
    public abstract void PersistTo(IStorageProvider storage);

    /// <summary>
    /// Constructs the correct <see cref="ProtocolKeys"/> subtype from an activation response.
    /// Throws <see cref="ProtocolException"/> when a key required by the given protocol
    /// version is missing or the version is unknown.
    /// </summary>
    public static ProtocolKeys FromActivationKeys(ActivateClientResponseKeys keys, ProtocolVersion version) => version switch
    {
        ProtocolVersion.R1 => new R1ProtocolKeys(
            Require(keys.ServerRsaVerifyingKey, nameof(keys.ServerRsaVerifyingKey)),
            Require(keys.ClientRsaSigningKey, nameof(keys.ClientRsaSigningKey))
        ),
        ProtocolVersion.T1 => new T1ProtocolKeys(
            Require(keys.ServerRsaVerifyingKey, nameof(keys.ServerRsaVerifyingKey)),
            Require(keys.ClientRsaSigningKey, nameof(keys.ClientRsaSigningKey)),
            Require(keys.TotpSeed, nameof(keys.TotpSeed)),
            Require(keys.ClientId, nameof(keys.ClientId)),
            Require(keys.Salt, nameof(keys.Salt))
        ),
        ProtocolVersion.T2 => new T2ProtocolKeys(
            Require(keys.TotpSeed, nameof(keys.TotpSeed)),
            Require(keys.ClientId, nameof(keys.ClientId)),
            Require(keys.Salt, nameof(keys.Salt))
        ),
        ProtocolVersion.Q1 => new Q1ProtocolKeys(
            Require(keys.ServerEncapsulatingKey, nameof(keys.ServerEncapsulatingKey)),
            Require(keys.ClientDecapsulatingKey, nameof(keys.ClientDecapsulatingKey)),
            Require(keys.ServerDilithiumVerifyingKey, nameof(keys.ServerDilithiumVerifyingKey)),
            Require(keys.ClientDilithiumSigningKey, nameof(keys.ClientDilithiumSigningKey))
        ),
        ProtocolVersion.H1 => new H1ProtocolKeys(
            Require(keys.ServerRsaVerifyingKey, nameof(keys.ServerRsaVerifyingKey)),
            Require(keys.ClientRsaSigningKey, nameof(keys.ClientRsaSigningKey)),
            Require(keys.ServerEncapsulatingKey, nameof(keys.ServerEncapsulatingKey)),
            Require(keys.ClientDecapsulatingKey, nameof(keys.ClientDecapsulatingKey)),
            Require(keys.ServerDilithiumVerifyingKey, nameof(keys.ServerDilithiumVerifyingKey)),
            Require(keys.ClientDilithiumSigningKey, nameof(keys.ClientDilithiumSigningKey))
        ),
        _ => throw new ProtocolException($"Unknown protocol version: {version}")
    };

    /// <summary>
    /// Empty counts as missing, the same as null. The value is returned so the check can sit inline
    /// in a constructor call.
    /// </summary>
    private static string Require(string? value, string keyName) =>
        string.IsNullOrEmpty(value)
            ? throw new ProtocolException("Activation response missing required key: " + keyName)
            : value;

    /// <summary>
    /// Returns a <see cref="ProtocolKeys"/> populated from already-loaded storage values.
    /// Returns <see langword="null"/> when the stored set is incomplete for the given protocol.
    /// </summary>
    public static ProtocolKeys? FromStorage(
        ProtocolVersion version,
        string? serverRsaVerifyingKey,
        string? clientRsaSigningKey,
        string? serverDilithiumVerifyingKey,
        string? clientDilithiumSigningKey,
        string? serverEncapsulationKey,
        string? clientDecapsulationKey,
        string? totpSeed,
        string? clientId,
        string? salt)
    {
        // T2 carries neither an RSA nor an encapsulation key, so it must return before the gate
        // below, which would otherwise always yield null for it.
        if (version == ProtocolVersion.T2)
        {
            // All three values are required; a single null or empty one makes the stored set
            // unusable, and null is returned instead of a partial record.
            return string.IsNullOrEmpty(totpSeed)
               || string.IsNullOrEmpty(clientId)
               || string.IsNullOrEmpty(salt)
                ? null
                : new T2ProtocolKeys(totpSeed, clientId, salt);
        }

        // Only the server keys decide which families are present; the matching client keys are
        // checked per version in the switch below.
        var hasClassical = !string.IsNullOrEmpty(serverRsaVerifyingKey);
        var hasPqKem = !string.IsNullOrEmpty(serverEncapsulationKey);
        // With no server key of either family, no version except T2 can be rebuilt, so there is no
        // point in testing the rest.
        if (!hasClassical && !hasPqKem)
        {
            return null;
        }

        // Unlike FromActivationKeys, an unknown version or an incomplete set gives null rather
        // than an exception. Each when clause rejects null and empty for every value its arm
        // passes on, which is what the null-forgiving operators rely on.
        return version switch
        {
            ProtocolVersion.R1 when hasClassical
                && !string.IsNullOrEmpty(clientRsaSigningKey)
                => new R1ProtocolKeys(serverRsaVerifyingKey!, clientRsaSigningKey!),

            ProtocolVersion.T1 when hasClassical
                && !string.IsNullOrEmpty(clientRsaSigningKey)
                && !string.IsNullOrEmpty(totpSeed)
                && !string.IsNullOrEmpty(clientId)
                && !string.IsNullOrEmpty(salt)
                => new T1ProtocolKeys(serverRsaVerifyingKey!, clientRsaSigningKey!, totpSeed!, clientId!, salt!),

            ProtocolVersion.Q1 when hasPqKem
                && !string.IsNullOrEmpty(clientDecapsulationKey)
                && !string.IsNullOrEmpty(serverDilithiumVerifyingKey)
                && !string.IsNullOrEmpty(clientDilithiumSigningKey)
                => new Q1ProtocolKeys(serverEncapsulationKey!, clientDecapsulationKey!,
                                      serverDilithiumVerifyingKey!, clientDilithiumSigningKey!),

            ProtocolVersion.H1 when hasClassical && hasPqKem
                && !string.IsNullOrEmpty(clientRsaSigningKey)
                && !string.IsNullOrEmpty(clientDecapsulationKey)
                && !string.IsNullOrEmpty(serverDilithiumVerifyingKey)
                && !string.IsNullOrEmpty(clientDilithiumSigningKey)
                => new H1ProtocolKeys(serverRsaVerifyingKey!, clientRsaSigningKey!,
                                      serverEncapsulationKey!, clientDecapsulationKey!,
                                      serverDilithiumVerifyingKey!, clientDilithiumSigningKey!),

            _ => null
        };
    }
}

// ── Per-protocol implementations ──────────────────────────────────────────────
/// <summary>
/// Example: <c>new R1ProtocolKeys(ServerRsaVerifyingKey: "key", ClientRsaSigningKey: "key")</c>
/// </summary>
public sealed record R1ProtocolKeys(string ServerRsaVerifyingKey, string ClientRsaSigningKey) : ProtocolKeys
{
    /// <summary>
    /// Only this set's own keys are written; values stored earlier for another version's keys stay
    /// as they are.
    /// </summary>
    public override void PersistTo(IStorageProvider storage)
    {
        // R1 and T1 write the RSA keys under the same storage names, so both read back through the
        // same values.
        storage.SetItem("PRIRAVIK_server_rsa_verifying_key", ServerRsaVerifyingKey);
        storage.SetItem("PRIRAVIK_client_rsa_signing_key", ClientRsaSigningKey);
    }
}

/// <summary>
/// Example: <c>new T1ProtocolKeys(ServerRsaVerifyingKey: "key", ClientRsaSigningKey: "key", TotpSeed: "seed", ClientId: "client-id", Salt: "salt")</c>
/// </summary>
public sealed record T1ProtocolKeys(
    string ServerRsaVerifyingKey,
    string ClientRsaSigningKey,
    string TotpSeed,
    string ClientId,
    string Salt) : ProtocolKeys
{
    /// <summary>
    /// Shares its RSA storage names with R1 and its TOTP, client id and salt names with T2.
    /// </summary>
    public override void PersistTo(IStorageProvider storage)
    {
        storage.SetItem("PRIRAVIK_server_rsa_verifying_key", ServerRsaVerifyingKey);
        storage.SetItem("PRIRAVIK_client_rsa_signing_key", ClientRsaSigningKey);
        storage.SetItem("PRIRAVIK_totp_seed", TotpSeed);
        storage.SetItem("PRIRAVIK_client_id", ClientId);
        storage.SetItem("PRIRAVIK_salt", Salt);
    }
}

/// <summary>
/// Example: <c>new T2ProtocolKeys(TotpSeed: "seed", ClientId: "client-id", Salt: "salt")</c>
/// </summary>
public sealed record T2ProtocolKeys(
    string TotpSeed,
    string ClientId,
    string Salt) : ProtocolKeys
{
    /// <summary>
    /// Writes no RSA or encapsulation key, which is why FromStorage handles T2 before checking for
    /// those.
    /// </summary>
    public override void PersistTo(IStorageProvider storage)
    {
        storage.SetItem("PRIRAVIK_totp_seed", TotpSeed);
        storage.SetItem("PRIRAVIK_client_id", ClientId);
        storage.SetItem("PRIRAVIK_salt", Salt);
    }
}

/// <summary>
/// Example: <c>new Q1ProtocolKeys(ServerEncapsulationKey: "key", ClientDecapsulationKey: "key", ServerDilithiumVerifyingKey: "key", ClientDilithiumSigningKey: "key")</c>
/// </summary>
public sealed record Q1ProtocolKeys(
    string ServerEncapsulationKey,
    string ClientDecapsulationKey,
    string ServerDilithiumVerifyingKey,
    string ClientDilithiumSigningKey) : ProtocolKeys
{
    /// <summary>
    /// The storage names here must match the values passed back into FromStorage as
    /// serverEncapsulationKey and clientDecapsulationKey for Q1 to load again.
    /// </summary>
    public override void PersistTo(IStorageProvider storage)
    {
        storage.SetItem("PRIRAVIK_server_encapsulation_key", ServerEncapsulationKey);
        storage.SetItem("PRIRAVIK_client_decapsulation_key", ClientDecapsulationKey);
        storage.SetItem("PRIRAVIK_server_dilithium_verifying_key", ServerDilithiumVerifyingKey);
        storage.SetItem("PRIRAVIK_client_dilithium_signing_key", ClientDilithiumSigningKey);
    }
}

/// <summary>
/// Example: <c>new H1ProtocolKeys(ServerRsaVerifyingKey: "key", ClientRsaSigningKey: "key", ServerEncapsulationKey: "key", ClientDecapsulationKey: "key", ServerDilithiumVerifyingKey: "key", ClientDilithiumSigningKey: "key")</c>
/// </summary>
public sealed record H1ProtocolKeys(
    string ServerRsaVerifyingKey,
    string ClientRsaSigningKey,
    string ServerEncapsulationKey,
    string ClientDecapsulationKey,
    string ServerDilithiumVerifyingKey,
    string ClientDilithiumSigningKey) : ProtocolKeys
{
    /// <summary>
    /// H1 carries both families, so it writes R1's RSA names and Q1's encapsulation and Dilithium
    /// names, which is what FromStorage needs to rebuild it.
    /// </summary>
    public override void PersistTo(IStorageProvider storage)
    {
        storage.SetItem("PRIRAVIK_server_rsa_verifying_key", ServerRsaVerifyingKey);
        storage.SetItem("PRIRAVIK_client_rsa_signing_key", ClientRsaSigningKey);
        storage.SetItem("PRIRAVIK_server_encapsulation_key", ServerEncapsulationKey);
        storage.SetItem("PRIRAVIK_client_decapsulation_key", ClientDecapsulationKey);
        storage.SetItem("PRIRAVIK_server_dilithium_verifying_key", ServerDilithiumVerifyingKey);
        storage.SetItem("PRIRAVIK_client_dilithium_signing_key", ClientDilithiumSigningKey);
    }
}
