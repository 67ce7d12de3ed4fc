using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// A table encryption policy: table names mapped to their tables.
/// </summary>
public class Schema
{
    [JsonPropertyName("tables")]
    public Dictionary<string, SchemaTable> Tables { get; set; } = new();
}

/// <summary>
/// Column keys mapped to their field policies.
/// </summary>
public class SchemaTable : Dictionary<string, SchemaField>
{
}

/// <summary>
/// The levels are kept as strings, so that a schema with an unknown level still loads and
/// SchemaValidator can report it.
/// </summary>
public class SchemaField
{
    /// <summary>
    /// The record's field name when it differs from the column key.
    /// </summary>
    [JsonPropertyName("field")]
    public string? Field { get; set; }

    [JsonPropertyName("protection")]
    public string Protection { get; set; } = string.Empty;

    [JsonPropertyName("security")]
    public string Security { get; set; } = string.Empty;

    [JsonPropertyName("encoding")]
    public string Encoding { get; set; } = string.Empty;

    [JsonPropertyName("key_id")]
    public string? KeyId { get; set; }

    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }

    [JsonPropertyName("nomadic")]
    public bool? Nomadic { get; set; }

    [JsonPropertyName("mask")]
    public string? Mask { get; set; }

    [JsonPropertyName("active")]
    public bool? Active { get; set; }
}

/// <summary>
/// Diagnostics of SchemaValidator; only errors make a schema unusable.
/// </summary>
public class SchemaValidationResult
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Info { get; } = new();
    public bool HasErrors => Errors.Count > 0;
}
