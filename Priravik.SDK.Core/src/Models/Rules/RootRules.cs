using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models.Rules;

// ============================================================================
// Govern Limits Models (different for ORG vs Account)
// ============================================================================

/// <summary>
/// Threshold values for three time periods
/// </summary>
public class PeriodThresholds
{
    /// <summary>
    /// Defaults to 0 when the JSON omits the field, which Validate then rejects; a missing period
    /// is not treated as "no limit".
    /// </summary>
    [JsonPropertyName("period_1")]
    public int Period1 { get; set; }

    [JsonPropertyName("period_2")]
    public int Period2 { get; set; }

    [JsonPropertyName("period_3")]
    public int Period3 { get; set; }

    /// <summary>
    /// Validates that all thresholds are positive and in ascending order
    /// </summary>
    public void Validate()
    {
        // Each value must be at least 1, so a zero or negative threshold is rejected before the
        // ordering check runs, and the thrown message does not say which period failed.
        if (Period1 <= 0 || Period2 <= 0 || Period3 <= 0)
        {
            throw new ArgumentException("All thresholds must be greater than 0");
        }
        // Equal values pass, so 5, 5, 10 is accepted while 10, 5, 20 throws. Periods are expected
        // to widen, so a later period may never allow fewer events than an earlier one.
        if (Period1 > Period2 || Period2 > Period3)
        {
            throw new ArgumentException($"Thresholds must be non-decreasing: {Period1}, {Period2}, {Period3}");
        }
    }
}

/// <summary>
/// Base govern limits with common period-based thresholds
/// </summary>
public class GovernLimitsBase
{
    [JsonPropertyName("keys_retrieved")]
    public PeriodThresholds? KeysRetrieved { get; set; }

    [JsonPropertyName("keys_created")]
    public PeriodThresholds? KeysCreated { get; set; }

    [JsonPropertyName("total_fails")]
    public PeriodThresholds? TotalFails { get; set; }

    [JsonPropertyName("api_calls")]
    public PeriodThresholds? ApiCalls { get; set; }

    [JsonPropertyName("api_fails")]
    public PeriodThresholds? ApiFails { get; set; }

    /// <summary>
    /// Keys are endpoint names, which presumably come from GovernLimitsEndpoints.ApiEndpointNames,
    /// but nothing in this class checks them against that set.
    /// </summary>
    [JsonPropertyName("api_calls_by_endpoint")]
    public Dictionary<string, PeriodThresholds>? ApiCallsByEndpoint { get; set; }

    [JsonPropertyName("api_fails_by_endpoint")]
    public Dictionary<string, PeriodThresholds>? ApiFailsByEndpoint { get; set; }
}

/// <summary>
/// Govern limits for ORG - has lock field
/// </summary>
public class GovernLimitsForOrg : GovernLimitsBase
{
    /// <summary>
    /// Nullable, so the service can tell an omitted lock apart from an explicit false.
    /// </summary>
    [JsonPropertyName("lock")]
    public bool? Lock { get; set; }
}

/// <summary>
/// Govern limits for ACCOUNT - has resolve field
/// </summary>
public class GovernLimitsForAccount : GovernLimitsBase
{
    /// <summary>
    /// Only the account form carries a resolution strategy; the organization form uses Lock
    /// instead.
    /// </summary>
    [JsonPropertyName("resolve")]
    public GovernLimitsResolutionStrategy? Resolve { get; set; }
}

/// <summary>
/// Generic GovernLimits (for API requests that haven't been parsed yet)
/// </summary>
public class GovernLimits : GovernLimitsBase
{
}

// ============================================================================
// Endpoint Constants
// ============================================================================

/// <summary>
/// API endpoint names.
/// </summary>
public static class GovernLimitsEndpoints
{
    /// <summary>
    /// A frozen set is fixed once built and is tuned for lookups, which suits a list that never
    /// changes. Names are compared with the default ordinal, case-sensitive comparer.
    /// </summary>
    public static readonly System.Collections.Frozen.FrozenSet<string> ApiEndpointNames = new[]
    {
        "account_grants",
        "org_grants",
        "activate_client",
        "add_account",
        "confirm_password_reset",
        "create_keys",
        "get_account_tree",
        "get_accounts",
        "get_api_token",
        "get_key_attributes",
        "get_keys",
        "get_organization",
        "get_request_log",
        "get_shared_accounts",
        "get_shared_orgs",
        "get_usage_data",
        "initiate_password_reset",
        "update_account",
        "update_keys",
        "update_organization"
    }.ToFrozenSet();
}

// ============================================================================
// ORG Rules (contains govern_limits with lock)
// ============================================================================

/// <summary>
/// Represents a complete set of access rules
/// </summary>
public class RuleSet
{
    [JsonPropertyName("rate")]
    public AccessRateRules? Rate { get; set; }

    [JsonPropertyName("time")]
    public AccessTimeRules? Time { get; set; }

    [JsonPropertyName("geo")]
    public GeoLocationRules? Geo { get; set; }

    [JsonPropertyName("ip")]
    public IPAddressRules? Ip { get; set; }

    /// <summary>
    /// Uses the plain GovernLimits type, so neither lock nor resolve is read into this shape; they
    /// are lost if present in the JSON.
    /// </summary>
    [JsonPropertyName("govern_limits")]
    public GovernLimits? GovernLimits { get; set; }
}

/// <summary>
/// Represents a complete set of access rules for ORG context (includes lock for govern_limits)
/// </summary>
public class RuleSetForOrg
{
    [JsonPropertyName("rate")]
    public AccessRateRulesForOrg? Rate { get; set; }

    [JsonPropertyName("time")]
    public AccessTimeRulesForOrg? Time { get; set; }

    [JsonPropertyName("geo")]
    public GeoLocationRulesForOrg? Geo { get; set; }

    [JsonPropertyName("ip")]
    public IPAddressRulesForOrg? Ip { get; set; }

    [JsonPropertyName("govern_limits")]
    public GovernLimitsForOrg? GovernLimits { get; set; }
}

/// <summary>
/// Represents a complete set of access rules for ACCOUNT context (includes resolve for govern_limits)
/// </summary>
public class RuleSetForAccount
{
    [JsonPropertyName("rate")]
    public AccessRateRulesForAccount? Rate { get; set; }

    [JsonPropertyName("time")]
    public AccessTimeRulesForAccount? Time { get; set; }

    [JsonPropertyName("geo")]
    public GeoLocationRulesForAccount? Geo { get; set; }

    [JsonPropertyName("ip")]
    public IPAddressRulesForAccount? Ip { get; set; }

    [JsonPropertyName("govern_limits")]
    public GovernLimitsForAccount? GovernLimits { get; set; }
}

/// <summary>
/// Represents a scheduled rule set with start time for ORG
/// </summary>
public class ScheduledRuleSetForOrg
{
    /// <summary>
    /// Kept as a raw string; no date format is parsed or checked here, and the empty default
    /// reaches the wire unchanged if never set.
    /// </summary>
    [JsonPropertyName("start")]
    public string Start { get; set; } = string.Empty;

    /// <summary>
    /// Created as an empty rule set, so a scheduled entry is never null even when the JSON omits
    /// "rules".
    /// </summary>
    [JsonPropertyName("rules")]
    public RuleSetForOrg Rules { get; set; } = new();
}

/// <summary>
/// Represents a scheduled rule set with start time for ACCOUNT
/// </summary>
public class ScheduledRuleSetForAccount
{
    /// <summary>
    /// Kept as a raw string with no parsing; an unset value serializes as empty.
    /// </summary>
    [JsonPropertyName("start")]
    public string Start { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty rule set rather than null.
    /// </summary>
    [JsonPropertyName("rules")]
    public RuleSetForAccount Rules { get; set; } = new();
}

/// <summary>
/// Root rules structure for ORG that can be either immediate rules or scheduled rules
/// </summary>
[JsonConverter(typeof(RootRulesForOrgConverter))]
public class RootRulesForOrg
{
    /// <summary>
    /// Set for immediate rules (flat structure). Set to null for scheduled rules
    /// </summary>
    public RuleSetForOrg? ImmediateRules { get; set; }
    
    /// <summary>
    /// Set for scheduled rules (array structure). Set to null for immediate rules
    /// </summary>
    public ScheduledRuleSetForOrg[]? ScheduledRules { get; set; }
    
    /// <summary>
    /// Indicates if this is a scheduled rule set
    /// </summary>
    public bool IsScheduled => ScheduledRules != null;
    
    /// <summary>
    /// Creates a RootRulesForOrg from immediate rules
    /// </summary>
    public static RootRulesForOrg FromImmediate(RuleSetForOrg rules) => new() { ImmediateRules = rules };
    
    /// <summary>
    /// Creates a RootRulesForOrg from scheduled rules
    /// </summary>
    public static RootRulesForOrg FromScheduled(ScheduledRuleSetForOrg[] rules) => new() { ScheduledRules = rules };
}

/// <summary>
/// Root rules structure for ACCOUNT that can be either immediate rules or scheduled rules
/// </summary>
[JsonConverter(typeof(RootRulesForAccountConverter))]
public class RootRulesForAccount
{
    /// <summary>
    /// Set for immediate rules (flat structure). Set to null for scheduled rules
    /// </summary>
    public RuleSetForAccount? ImmediateRules { get; set; }
    
    /// <summary>
    /// Set for scheduled rules (array structure). Set to null for immediate rules
    /// </summary>
    public ScheduledRuleSetForAccount[]? ScheduledRules { get; set; }
    
    /// <summary>
    /// Indicates if this is a scheduled rule set
    /// </summary>
    public bool IsScheduled => ScheduledRules != null;
    
    /// <summary>
    /// Creates a RootRulesForAccount from immediate rules
    /// </summary>
    public static RootRulesForAccount FromImmediate(RuleSetForAccount rules) => new() { ImmediateRules = rules };
    
    /// <summary>
    /// Creates a RootRulesForAccount from scheduled rules
    /// </summary>
    public static RootRulesForAccount FromScheduled(ScheduledRuleSetForAccount[] rules) => new() { ScheduledRules = rules };
}
