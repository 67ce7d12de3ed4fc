using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Per-key flags. Nullable so that an unset flag is left out of a create or update request.
/// </summary>
public class KeyFlags
{
    /// <summary>
    /// A retired key still decrypts, but encryption with it is refused.
    /// </summary>
    [JsonPropertyName("retired")]
    public bool? Retired { get; set; }
}

/// <summary>
/// Everything the service holds about a key except its material. Dates are Unix seconds, as the
/// requests send them.
/// </summary>
public class KeyAttributesResponse
{
    [JsonPropertyName("key_id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("owner_id")]
    public string? OwnerId { get; set; }

    /// <summary>
    /// Accounts granted use of the key besides its owner.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<string>? Accounts { get; set; }

    [JsonPropertyName("flags")]
    public KeyFlags? Flags { get; set; }

    [JsonPropertyName("created_on")]
    public long? CreatedOn { get; set; }

    [JsonPropertyName("starts_on")]
    public long? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public long? ExpiresOn { get; set; }

    [JsonPropertyName("max_uses")]
    public int? MaxUses { get; set; }

    [JsonPropertyName("active")]
    public bool? Active { get; set; }
}

/// <summary>
/// A key with its material. Several keys may share one id, told apart by their hashes.
/// </summary>
public class KeyResponse : KeyAttributesResponse
{
    /// <summary>
    /// The key material as hex; encryption requires at least 200 characters (100 bytes).
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Checked against <see cref="Key"/> when a fetch asks for hash validation.
    /// </summary>
    [JsonPropertyName("hash")]
    public string? Hash { get; set; }
}

/// <summary>
/// Creates Qty random keys; only the values set are sent.
/// </summary>
public class CreateKeysParams
{
    /// <summary>
    /// Null leaves the owner to the service, which makes it the calling account.
    /// </summary>
    [JsonPropertyName("owner_id")]
    public string? OwnerId { get; set; }

    [JsonPropertyName("accounts")]
    public List<string>? Accounts { get; set; }

    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    [JsonPropertyName("flags")]
    public KeyFlags? Flags { get; set; }

    /// <summary>
    /// Sent as Unix seconds; a date of unspecified kind counts as UTC.
    /// </summary>
    [JsonPropertyName("starts_on")]
    public DateTime? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public DateTime? ExpiresOn { get; set; }

    [JsonPropertyName("max_uses")]
    public int? MaxUses { get; set; }

    [JsonPropertyName("active")]
    public bool? Active { get; set; }
}

/// <summary>
/// The keys just created, with their material.
/// </summary>
public class CreateKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("results")]
    public List<KeyResponse> Results { get; set; } = new();
}

/// <summary>
/// The keys fetched, with their material; one id may yield several keys.
/// </summary>
public class GetKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("results")]
    public List<KeyResponse> Results { get; set; } = new();
}

/// <summary>
/// The attributes of the keys asked for, without their material.
/// </summary>
public class GetKeyAttributesResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("results")]
    public List<KeyAttributesResponse> Results { get; set; } = new();
}

/// <summary>
/// Only the values set are sent, so a null leaves that attribute as it is.
/// </summary>
public class UpdateKeysParams
{
    [JsonPropertyName("key_ids")]
    public List<string> KeyIds { get; set; } = new();

    [JsonPropertyName("owner_id")]
    public string? OwnerId { get; set; }

    [JsonPropertyName("accounts")]
    public List<string>? Accounts { get; set; }

    /// <summary>
    /// True grants <see cref="Accounts"/> use of the keys, false withdraws it.
    /// </summary>
    [JsonPropertyName("access")]
    public bool? Access { get; set; }

    [JsonPropertyName("flags")]
    public KeyFlags? Flags { get; set; }

    [JsonPropertyName("starts_on")]
    public DateTime? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public DateTime? ExpiresOn { get; set; }

    [JsonPropertyName("max_uses")]
    public int? MaxUses { get; set; }

    [JsonPropertyName("active")]
    public bool? Active { get; set; }
}

/// <summary>
/// The keys deleted; they can be restored until they are purged.
/// </summary>
public class DeleteKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("key_ids")]
    public List<string> KeyIds { get; set; } = new();
}

/// <summary>
/// The deleted keys brought back.
/// </summary>
public class RestoreKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("key_ids")]
    public List<string> KeyIds { get; set; } = new();
}

/// <summary>
/// Purged keys are gone for good; unlike deleted ones they cannot be restored.
/// </summary>
public class PurgeKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("key_ids")]
    public List<string> KeyIds { get; set; } = new();
}

/// <summary>
/// A deleted key that can still be restored or purged; DeletedOn is Unix seconds.
/// </summary>
public class DeletedKey
{
    [JsonPropertyName("key_id")]
    public string KeyId { get; set; } = string.Empty;

    [JsonPropertyName("owner_id")]
    public string? OwnerId { get; set; }

    [JsonPropertyName("deleted_on")]
    public long? DeletedOn { get; set; }
}

/// <summary>
/// The deleted keys that match the request.
/// </summary>
public class DeletedKeysResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("results")]
    public List<DeletedKey> Results { get; set; } = new();
}

/// <summary>
/// Either list may be left null; it is then sent as an empty list.
/// </summary>
public class GetDeletedKeysParams
{
    [JsonPropertyName("key_ids")]
    public List<string>? KeyIds { get; set; }

    [JsonPropertyName("accounts")]
    public List<string>? Accounts { get; set; }
}

/// <summary>
/// Each id is optional and left out of the request when null.
/// </summary>
public class GetAccessPathsParams
{
    [JsonPropertyName("subject_account_id")]
    public string? SubjectAccountId { get; set; }

    [JsonPropertyName("key_id")]
    public string? KeyId { get; set; }

    [JsonPropertyName("target_account_id")]
    public string? TargetAccountId { get; set; }
}

/// <summary>
/// How a subject account reaches a key or a target account.
/// </summary>
public class AccessPathsResponse
{
    /// <summary>
    /// Each path is the chain of account ids through which access is granted.
    /// </summary>
    [JsonPropertyName("paths")]
    public List<List<string>> Paths { get; set; } = new();
}

/// <summary>
/// Counts of the caller's keys by state.
/// </summary>
public class KeyStatsResponse
{
    [JsonPropertyName("total_keys")]
    public long TotalKeys { get; set; }

    [JsonPropertyName("active_keys")]
    public long ActiveKeys { get; set; }

    [JsonPropertyName("retired_keys")]
    public long RetiredKeys { get; set; }

    [JsonPropertyName("deleted_keys")]
    public long DeletedKeys { get; set; }
}
