using System.Text.Json.Serialization;
using Priravik.SDK.Core.Constants;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Which string fields of a JSON document to encrypt or decrypt; needs at least one target.
/// </summary>
public class JsonConvertSchema
{
    [JsonPropertyName("targets")]
    public List<JsonConvertTarget> Targets { get; set; } = new();
}

/// <summary>
/// Root selects the objects ("$" is the document, "$.a.b[]" each element of array b under a); Fields
/// maps dotted paths under each root to their config.
/// </summary>
public class JsonConvertTarget
{
    [JsonPropertyName("root")]
    public string Root { get; set; } = "$";

    [JsonPropertyName("fields")]
    public Dictionary<string, JsonFieldConfig> Fields { get; set; } = new();
}

/// <summary>
/// Nomadic and IncludeChecksum default to true when unset; KeyId is needed for CLE fields, while
/// RLE, C and E fields get keys created for AccountId or else the SDK's account.
/// </summary>
public class JsonFieldConfig
{
    [JsonPropertyName("protection")]
    public ProtectionLevel Protection { get; set; }

    [JsonPropertyName("security")]
    public SecurityLevel Security { get; set; }

    [JsonPropertyName("encoding")]
    public EncodingType Encoding { get; set; }

    [JsonPropertyName("key_id")]
    public string? KeyId { get; set; }

    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }

    [JsonPropertyName("nomadic")]
    public bool? Nomadic { get; set; }

    [JsonPropertyName("include_checksum")]
    public bool? IncludeChecksum { get; set; }

    [JsonPropertyName("mask")]
    public string? Mask { get; set; }
}

/// <summary>
/// Options of the JSON conversions; missing and non-string fields are skipped unless set to Error.
/// </summary>
public class JsonConvertOptions
{
    /// <summary>
    /// Documents held per batch in a stream; 1000 when unset.
    /// </summary>
    public int? BatchSize { get; set; }
    /// <summary>
    /// Receives the running total of documents written.
    /// </summary>
    public Action<int>? OnProgress { get; set; }
    public JsonMissingFieldBehavior OnMissingField { get; set; }
    public JsonNonStringFieldBehavior OnNonStringField { get; set; }
    public Action<JsonSkippedFieldInfo>? OnFieldSkipped { get; set; }
}

/// <summary>
/// A field left unconverted; Reason is "missing_field" or "non_string_value", and Value the JSON of
/// a non-string value.
/// </summary>
public class JsonSkippedFieldInfo
{
    [JsonPropertyName("root")]
    public string Root { get; set; } = string.Empty;

    [JsonPropertyName("field")]
    public string Field { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }
}
