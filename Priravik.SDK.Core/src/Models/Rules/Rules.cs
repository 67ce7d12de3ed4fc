using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models.Rules;

// ============================================================================
// Access rule categories. The plain form is the resolved rule; the ...ForOrg form adds Lock and
// the ...ForAccount form adds Resolve, as the govern limits do. Every value is nullable so that an
// unset one can be told apart and filled from the other side when rules are merged.
// ============================================================================

/// <summary>
/// Request rate limits; a null limit is no limit.
/// </summary>
public class AccessRateRules
{
    [JsonPropertyName("action")]
    public ViolationAction? Action { get; set; }

    [JsonPropertyName("get_keys_per_minute")]
    public int? GetKeysPerMinute { get; set; }

    [JsonPropertyName("get_keys_per_hour")]
    public int? GetKeysPerHour { get; set; }

    [JsonPropertyName("get_keys_per_day")]
    public int? GetKeysPerDay { get; set; }

    [JsonPropertyName("api_calls_per_minute")]
    public int? ApiCallsPerMinute { get; set; }

    [JsonPropertyName("api_calls_per_hour")]
    public int? ApiCallsPerHour { get; set; }

    [JsonPropertyName("api_calls_per_day")]
    public int? ApiCallsPerDay { get; set; }
}

/// <summary>
/// Rate limits for ORG - has lock field
/// </summary>
public class AccessRateRulesForOrg : AccessRateRules
{
    /// <summary>
    /// True makes the org block win over any account block.
    /// </summary>
    [JsonPropertyName("lock")]
    public bool? Lock { get; set; }
}

/// <summary>
/// Rate limits for ACCOUNT - has resolve field
/// </summary>
public class AccessRateRulesForAccount : AccessRateRules
{
    [JsonPropertyName("resolve")]
    public ResolutionStrategy? Resolve { get; set; }
}

/// <summary>
/// A weekly time window: the given days, from Start to End, both "HH:mm" in UTC.
/// </summary>
public class AccessTimeSpec
{
    [JsonPropertyName("days")]
    public DayOfWeek[]? Days { get; set; }

    [JsonPropertyName("start")]
    public string? Start { get; set; }

    [JsonPropertyName("end")]
    public string? End { get; set; }
}

/// <summary>
/// Time windows in which access is allowed or denied.
/// </summary>
public class AccessTimeRules
{
    [JsonPropertyName("action")]
    public ViolationAction? Action { get; set; }

    [JsonPropertyName("allow")]
    public AccessTimeSpec[]? Allow { get; set; }

    [JsonPropertyName("deny")]
    public AccessTimeSpec[]? Deny { get; set; }
}

/// <summary>
/// Time rules for ORG - has lock field
/// </summary>
public class AccessTimeRulesForOrg : AccessTimeRules
{
    [JsonPropertyName("lock")]
    public bool? Lock { get; set; }
}

/// <summary>
/// Time rules for ACCOUNT - has resolve field
/// </summary>
public class AccessTimeRulesForAccount : AccessTimeRules
{
    [JsonPropertyName("resolve")]
    public ResolutionStrategy? Resolve { get; set; }
}

/// <summary>
/// Countries (ISO 3166-1 alpha-2 codes) from which access is allowed or denied.
/// </summary>
public class GeoLocationRules
{
    [JsonPropertyName("action")]
    public ViolationAction? Action { get; set; }

    [JsonPropertyName("allow")]
    public string[]? Allow { get; set; }

    [JsonPropertyName("deny")]
    public string[]? Deny { get; set; }
}

/// <summary>
/// Geo rules for ORG - has lock field
/// </summary>
public class GeoLocationRulesForOrg : GeoLocationRules
{
    [JsonPropertyName("lock")]
    public bool? Lock { get; set; }
}

/// <summary>
/// Geo rules for ACCOUNT - has resolve field
/// </summary>
public class GeoLocationRulesForAccount : GeoLocationRules
{
    [JsonPropertyName("resolve")]
    public ResolutionStrategy? Resolve { get; set; }
}

/// <summary>
/// Addresses or CIDR ranges from which access is allowed or denied.
/// </summary>
public class IPAddressRules
{
    [JsonPropertyName("action")]
    public ViolationAction? Action { get; set; }

    [JsonPropertyName("allow")]
    public string[]? Allow { get; set; }

    [JsonPropertyName("deny")]
    public string[]? Deny { get; set; }
}

/// <summary>
/// IP rules for ORG - has lock field
/// </summary>
public class IPAddressRulesForOrg : IPAddressRules
{
    [JsonPropertyName("lock")]
    public bool? Lock { get; set; }
}

/// <summary>
/// IP rules for ACCOUNT - has resolve field
/// </summary>
public class IPAddressRulesForAccount : IPAddressRules
{
    [JsonPropertyName("resolve")]
    public ResolutionStrategy? Resolve { get; set; }
}
