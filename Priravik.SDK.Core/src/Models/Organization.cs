using System.Text.Json.Serialization;
using Priravik.SDK.Core.Models.Rules;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Creates an organization with its first admin, who is reached at the admin email. Optional
/// settings are sent only when set.
/// </summary>
public class AddOrgParams
{
    [JsonPropertyName("org_name")]
    public string OrgName { get; set; } = string.Empty;

    [JsonPropertyName("admin_email")]
    public string AdminEmail { get; set; } = string.Empty;

    /// <summary>
    /// Unix seconds, the form in which update_organization sends service_ends_on; sent as given,
    /// null included.
    /// </summary>
    [JsonPropertyName("service_begins_on")]
    public long? ServiceBeginsOn { get; set; }

    [JsonPropertyName("service_ends_on")]
    public long? ServiceEndsOn { get; set; }

    /// <summary>
    /// Flags of the admin account created with the organization.
    /// </summary>
    [JsonPropertyName("flags")]
    public AccountFlags? Flags { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForOrg? Rules { get; set; }

    [JsonPropertyName("max_get_keys")]
    public int? MaxGetKeys { get; set; }

    [JsonPropertyName("max_create_keys")]
    public int? MaxCreateKeys { get; set; }

    [JsonPropertyName("max_accounts")]
    public int? MaxAccounts { get; set; }

    [JsonPropertyName("max_sub_orgs")]
    public int? MaxSubOrgs { get; set; }

    [JsonPropertyName("token_validity_seconds")]
    public int? TokenValiditySeconds { get; set; }

    [JsonPropertyName("get_keys_min")]
    public int? GetKeysMin { get; set; }

    [JsonPropertyName("get_keys_max")]
    public int? GetKeysMax { get; set; }

    [JsonPropertyName("create_keys_min")]
    public int? CreateKeysMin { get; set; }

    [JsonPropertyName("create_keys_max")]
    public int? CreateKeysMax { get; set; }

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }

    [JsonPropertyName("can_create_orgs")]
    public bool? CanCreateOrgs { get; set; }

    [JsonPropertyName("partial_get_keys_allowed")]
    public bool? PartialGetKeysAllowed { get; set; }

    [JsonPropertyName("resend_protocol_keys_allowed")]
    public bool? ResendProtocolKeysAllowed { get; set; }

    [JsonPropertyName("api_version")]
    public int? ApiVersion { get; set; }

    [JsonPropertyName("forgot_password_url")]
    public string? ForgotPasswordUrl { get; set; }

    [JsonPropertyName("update_password_url")]
    public string? UpdatePasswordUrl { get; set; }
}

/// <summary>
/// The new organization and its admin account.
/// </summary>
public class AddOrgResult
{
    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    [JsonPropertyName("admin_account_id")]
    public string AdminAccountId { get; set; } = string.Empty;
}

/// <summary>
/// A null org id asks for the caller's own organization.
/// </summary>
public class GetOrganizationParams
{
    [JsonPropertyName("org_id")]
    public string? OrgId { get; set; }
}

/// <summary>
/// An organization's settings; dates are Unix seconds.
/// </summary>
public class GetOrganizationResponse
{
    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    [JsonPropertyName("org_name")]
    public string? OrgName { get; set; }

    [JsonPropertyName("parent_org_id")]
    public string? ParentOrgId { get; set; }

    [JsonPropertyName("admin_email")]
    public string? AdminEmail { get; set; }

    [JsonPropertyName("service_begins_on")]
    public long? ServiceBeginsOn { get; set; }

    [JsonPropertyName("service_ends_on")]
    public long? ServiceEndsOn { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForOrg? Rules { get; set; }

    [JsonPropertyName("max_accounts")]
    public int? MaxAccounts { get; set; }

    [JsonPropertyName("max_get_keys")]
    public int? MaxGetKeys { get; set; }

    [JsonPropertyName("max_create_keys")]
    public int? MaxCreateKeys { get; set; }

    [JsonPropertyName("max_sub_orgs")]
    public int? MaxSubOrgs { get; set; }

    [JsonPropertyName("min_key_pool_size")]
    public int? MinKeyPoolSize { get; set; }

    [JsonPropertyName("disabled")]
    public bool? Disabled { get; set; }

    [JsonPropertyName("disable_key_access")]
    public bool? DisableKeyAccess { get; set; }

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }
}

/// <summary>
/// Every field is optional; a null root starts from the caller's organization.
/// </summary>
public class GetOrgTreeParams
{
    [JsonPropertyName("root_org_id")]
    public string? RootOrgId { get; set; }

    [JsonPropertyName("page_size")]
    public int? PageSize { get; set; }

    [JsonPropertyName("page_token")]
    public string? PageToken { get; set; }
}

/// <summary>
/// One page of the organizations below the root.
/// </summary>
public class GetOrgTreeResponse
{
    [JsonPropertyName("root_org_id")]
    public string RootOrgId { get; set; } = string.Empty;

    [JsonPropertyName("children")]
    public List<OrgTreeChild> Children { get; set; } = new();

    /// <summary>
    /// Null on the last page.
    /// </summary>
    [JsonPropertyName("next_page_token")]
    public string? NextPageToken { get; set; }
}

/// <summary>
/// An organization in the tree; depth 1 is a direct child of the root.
/// </summary>
public class OrgTreeChild
{
    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    [JsonPropertyName("org_name")]
    public string? OrgName { get; set; }

    [JsonPropertyName("parent_org_id")]
    public string? ParentOrgId { get; set; }

    [JsonPropertyName("depth")]
    public int Depth { get; set; }
}

/// <summary>
/// Rules and the service end are always sent; every other value only when set.
/// </summary>
public class UpdateOrganizationParams
{
    [JsonPropertyName("org_id")]
    public string? OrgId { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForOrg? Rules { get; set; }

    /// <summary>
    /// Sent as Unix seconds; a date of unspecified kind counts as UTC.
    /// </summary>
    [JsonPropertyName("service_ends_on")]
    public DateTime? ServiceEndsOn { get; set; }

    [JsonPropertyName("min_key_pool_size")]
    public int? MinKeyPoolSize { get; set; }

    [JsonPropertyName("acknowledge_small_pool_size")]
    public bool? AcknowledgeSmallPoolSize { get; set; }

    [JsonPropertyName("max_accounts")]
    public int? MaxAccounts { get; set; }

    [JsonPropertyName("max_get_keys")]
    public int? MaxGetKeys { get; set; }

    [JsonPropertyName("max_create_keys")]
    public int? MaxCreateKeys { get; set; }

    [JsonPropertyName("get_keys_min")]
    public int? GetKeysMin { get; set; }

    [JsonPropertyName("get_keys_max")]
    public int? GetKeysMax { get; set; }

    [JsonPropertyName("create_keys_min")]
    public int? CreateKeysMin { get; set; }

    [JsonPropertyName("create_keys_max")]
    public int? CreateKeysMax { get; set; }

    [JsonPropertyName("max_sub_orgs")]
    public int? MaxSubOrgs { get; set; }

    [JsonPropertyName("disabled")]
    public bool? Disabled { get; set; }

    [JsonPropertyName("disable_key_access")]
    public bool? DisableKeyAccess { get; set; }

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }
}

/// <summary>
/// The key count the scrub settings are to be judged against; null leaves it to the service.
/// </summary>
public class GetScrubSettingsParams
{
    [JsonPropertyName("total_keys")]
    public long? TotalKeys { get; set; }
}

/// <summary>
/// How the service scrubs stored keys: one full cycle over CycleDays, a run every IntervalMinutes,
/// each run touching at most MaxKeysPerRun keys and spot-checking SpotCheckPercent of them.
/// </summary>
public class ScrubSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("cycle_days")]
    public int CycleDays { get; set; }

    [JsonPropertyName("interval_minutes")]
    public int IntervalMinutes { get; set; }

    [JsonPropertyName("spot_check_percent")]
    public double SpotCheckPercent { get; set; }

    [JsonPropertyName("max_keys_per_run")]
    public int MaxKeysPerRun { get; set; }
}

/// <summary>
/// A partial update: only the values set are sent.
/// </summary>
public class UpdateScrubSettingsParams
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("cycle_days")]
    public int? CycleDays { get; set; }

    [JsonPropertyName("interval_minutes")]
    public int? IntervalMinutes { get; set; }

    [JsonPropertyName("spot_check_percent")]
    public double? SpotCheckPercent { get; set; }

    [JsonPropertyName("max_keys_per_run")]
    public int? MaxKeysPerRun { get; set; }
}

/// <summary>
/// Where and how events are exported to a SIEM. The credential is write-only, so it is not
/// returned here.
/// </summary>
public class SiemSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("transport")]
    public string? Transport { get; set; }

    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; set; }

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    /// <summary>
    /// Syslog facility and minimum severity, as numbers.
    /// </summary>
    [JsonPropertyName("facility")]
    public int? Facility { get; set; }

    [JsonPropertyName("min_severity")]
    public int? MinSeverity { get; set; }

    [JsonPropertyName("export_fields")]
    public List<string>? ExportFields { get; set; }
}

/// <summary>
/// A partial update: only the values set are sent; an empty export list is sent as [].
/// </summary>
public class UpdateSiemSettingsParams
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("transport")]
    public string? Transport { get; set; }

    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; set; }

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("facility")]
    public int? Facility { get; set; }

    [JsonPropertyName("min_severity")]
    public int? MinSeverity { get; set; }

    [JsonPropertyName("credential")]
    public string? Credential { get; set; }

    [JsonPropertyName("export_fields")]
    public List<string>? ExportFields { get; set; }
}

/// <summary>
/// The health of one cell (a regional deployment) of the service.
/// </summary>
public class CellHealth
{
    [JsonPropertyName("cell_id")]
    public string CellId { get; set; } = string.Empty;

    [JsonPropertyName("region")]
    public string? Region { get; set; }

    [JsonPropertyName("healthy")]
    public bool Healthy { get; set; }
}

/// <summary>
/// The health of every cell the caller's cluster holds.
/// </summary>
public class ClusterHealthResponse
{
    [JsonPropertyName("cells")]
    public List<CellHealth> Cells { get; set; } = new();
}
