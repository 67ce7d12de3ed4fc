using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Priravik.SDK.Core.Models.Rules;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Every value is nullable, so an unset value can be told apart from zero.
/// </summary>
public class AdaptiveDelayPolicy
{
    public int? InitialMilliseconds { get; set; }
    public int? StepMilliseconds { get; set; }
    public int? SettleStepMilliseconds { get; set; }
}
/// <summary>
/// Per-account feature flags. Nullable so that "not specified" can be omitted (no change / default).
/// </summary>
public class AccountFlags
{
    [JsonPropertyName("active")]
    public bool? Active { get; set; }

    [JsonPropertyName("login_allowed")]
    public bool? LoginAllowed { get; set; }

    [JsonPropertyName("org_admin")]
    public bool? OrgAdmin { get; set; }

    [JsonPropertyName("admin")]
    public bool? Admin { get; set; }

    [JsonPropertyName("portal_access")]
    public bool? PortalAccess { get; set; }

    [JsonPropertyName("support_access")]
    public bool? SupportAccess { get; set; }

    [JsonPropertyName("financial_access")]
    public bool? FinancialAccess { get; set; }

    [JsonPropertyName("create_keys_allowed")]
    public bool? CreateKeysAllowed { get; set; }

    [JsonPropertyName("client_activated")]
    public bool? ClientActivated { get; set; }

    [JsonPropertyName("force_password_reset")]
    public bool? ForcePasswordReset { get; set; }

    [JsonPropertyName("own_keys_allowed")]
    public bool? OwnKeysAllowed { get; set; }

    [JsonPropertyName("get_all_keys_enabled")]
    public bool? GetAllKeysEnabled { get; set; }

    [JsonPropertyName("pool_keys_enabled")]
    public bool? PoolKeysEnabled { get; set; }

    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; } // Account-level ON/OFF (independent of org enabled)

    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    [JsonPropertyName("accepts_cross_org_key_transfers")]
    public bool? AcceptsCrossOrgKeyTransfers { get; set; }

    [JsonPropertyName("linking_allowed")]
    public bool? LinkingAllowed { get; set; }

    [JsonPropertyName("is_ai")]
    public bool? IsAi { get; set; }

    [JsonPropertyName("cle")]
    public bool? Cle { get; set; }
}

public class NewAccount
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

public class AddAccountParams
{
    [JsonPropertyName("owner_account_id")]
    public string? OwnerAccountId { get; set; }

    /// <summary>
    /// Several accounts can be created in one request, and each carries its own id and password.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<NewAccount> Accounts { get; set; } = new();

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForAccount? Rules { get; set; }

    [JsonPropertyName("pool_size")]
    public int? PoolSize { get; set; }

    /// <summary>
    /// Always sent, because it is created up front, but every flag is nullable, so unset flags can
    /// still be left out when the serializer omits nulls.
    /// </summary>
    [JsonPropertyName("flags")]
    public AccountFlags Flags { get; set; } = new();
}

public class UpdateAccountParams
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// If set to null, the owner will be set to the requesting account (see API doc).
    /// </summary>
    [JsonPropertyName("owner_account_id")]
    public string? OwnerAccountId { get; set; }

    /// <summary>
    /// Request changes to grants (server will validate and may act on request).
    /// Only include fields you intend to change.
    /// </summary>
    [JsonPropertyName("requested_grants")]
    public AccountFlags? RequestedGrants { get; set; }

    /// <summary>
    /// New password value (will be enforced as defined by the org).
    /// Leave null to not change the password.
    /// </summary>
    [JsonPropertyName("new_password")]
    public string? NewPassword { get; set; }

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForAccount? Rules { get; set; }

    [JsonPropertyName("pool_size")]
    public int? PoolSize { get; set; }

    /// <summary>
    /// An empty string clears the value, while null leaves it out of the request, so the two must
    /// not be swapped.
    /// </summary>
    [JsonPropertyName("manageable_by")]
    public string? ManageableBy { get; set; } // "" to clear

    /// <summary>
    /// An empty list clears all links, while null leaves the links unchanged, so do not default
    /// this to an empty list.
    /// </summary>
    [JsonPropertyName("linked_account_ids")]
    public List<string>? LinkedAccountIds { get; set; } // empty list clears

    /// <summary>
    /// -1 means unlimited, while null leaves the field out of the request altogether.
    /// </summary>
    [JsonPropertyName("max_get_keys")]
    public int? MaxGetKeys { get; set; } // -1 unlimited

    /// <summary>
    /// Not serialized, so setting it has no effect on the request body unless the caller acts on it
    /// separately from MaxGetKeys.
    /// </summary>
    [JsonIgnore]
    public bool ClearMaxGetKeys { get; set; }

    /// <summary>
    /// -1 means unlimited, while null leaves the field out of the request altogether.
    /// </summary>
    [JsonPropertyName("max_create_keys")]
    public int? MaxCreateKeys { get; set; } // -1 unlimited

    [JsonIgnore]
    public bool ClearMaxCreateKeys { get; set; }
}

/// <summary>
/// Use when you want to grant keys <b>to</b> an account (i.e., give consumers access).
/// </summary>
public class AccountGrantsParams
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("access_accounts")]
    public List<string> AccessAccounts { get; set; } = new();

    /// <summary>
    /// Not nullable, so the request always sends an explicit true or false and false is sent when
    /// it is left unset.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    /// <summary>
    /// Sent together with ExpiresOn as the validity window of the grant, and either one may be
    /// null.
    /// </summary>
    [JsonPropertyName("starts_on")]
    public DateTime? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public DateTime? ExpiresOn { get; set; }
}

/// <summary>
/// Use when you want to grant keys <b>by</b> an account (i.e., allow a consumer to access keys owned by this account).
/// For cross-org grants, you must have appropriate org permissions.
/// </summary>
public class OrgGrantsParams
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("access_orgs")]
    public List<string> AccessOrgs { get; set; } = new();

    /// <summary>
    /// Not nullable, so false is sent when it is left unset rather than being left out.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("starts_on")]
    public DateTime? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public DateTime? ExpiresOn { get; set; }
}

public class GetAccountsParams
{
    [JsonPropertyName("account_ids")]
    public List<string> AccountIds { get; set; } = new();
}

public class GetAccountTreeParams
{
    [JsonPropertyName("root_account_id")]
    public string RootAccountId { get; set; } = string.Empty;

    /// <summary>
    /// Null leaves depth and page size to the server.
    /// </summary>
    [JsonPropertyName("max_depth")]
    public int? MaxDepth { get; set; }

    [JsonPropertyName("page_size")]
    public int? PageSize { get; set; }

    /// <summary>
    /// Null requests the first page, and a later page is asked for with the token from the previous
    /// reply.
    /// </summary>
    [JsonPropertyName("page_token")]
    public string? PageToken { get; set; }
}

/// <summary>
/// The state of an account's pool of pre-created keys.
/// </summary>
public class KeyPoolDetails
{
    [JsonPropertyName("pool_size")]
    public int PoolSize { get; set; }

    [JsonPropertyName("available")]
    public int Available { get; set; }
}

/// <summary>
/// One account as the service holds it; the password never leaves the service.
/// </summary>
public class GetAccountDetail
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("org_id")]
    public string? OrgId { get; set; }

    [JsonPropertyName("owner_account_id")]
    public string? OwnerAccountId { get; set; }

    [JsonPropertyName("flags")]
    public AccountFlags? Flags { get; set; }

    [JsonPropertyName("govern")]
    public int? Govern { get; set; }

    [JsonPropertyName("rules")]
    public RootRulesForAccount? Rules { get; set; }

    [JsonPropertyName("key_pool")]
    public KeyPoolDetails? KeyPool { get; set; }

    [JsonPropertyName("manageable_by")]
    public string? ManageableBy { get; set; }

    [JsonPropertyName("linked_account_ids")]
    public List<string>? LinkedAccountIds { get; set; }

    [JsonPropertyName("max_get_keys")]
    public int? MaxGetKeys { get; set; }

    [JsonPropertyName("max_create_keys")]
    public int? MaxCreateKeys { get; set; }
}

/// <summary>
/// The accounts asked for.
/// </summary>
public class GetAccountsResponse
{
    [JsonPropertyName("accounts")]
    public List<GetAccountDetail> Accounts { get; set; } = new();
}

/// <summary>
/// An account below the root of the tree; depth 1 is owned directly by the root.
/// </summary>
public class GetAccountTreeDetail
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("owner_account_id")]
    public string? OwnerAccountId { get; set; }

    [JsonPropertyName("depth")]
    public int Depth { get; set; }
}

/// <summary>
/// One page of the accounts below the root account.
/// </summary>
public class GetAccountTreeResponse
{
    [JsonPropertyName("accounts")]
    public List<GetAccountTreeDetail> Accounts { get; set; } = new();

    /// <summary>
    /// Null on the last page.
    /// </summary>
    [JsonPropertyName("next_page_token")]
    public string? NextPageToken { get; set; }
}

/// <summary>
/// Set one side: the grantee lists what was shared with it, the grantor what it shared.
/// </summary>
public class GetSharedAccountsParams
{
    [JsonPropertyName("grantee_account_id")]
    public string? GranteeAccountId { get; set; }

    [JsonPropertyName("grantor_account_id")]
    public string? GrantorAccountId { get; set; }
}

/// <summary>
/// One account grant: the grantee may use the keys of the grantor. Dates are Unix seconds.
/// </summary>
public class GetSharedAccountsDetail
{
    [JsonPropertyName("grantor_account_id")]
    public string GrantorAccountId { get; set; } = string.Empty;

    [JsonPropertyName("grantee_account_id")]
    public string GranteeAccountId { get; set; } = string.Empty;

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("starts_on")]
    public long? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public long? ExpiresOn { get; set; }
}

/// <summary>
/// The account grants on the side asked for.
/// </summary>
public class GetSharedAccountsResponse
{
    [JsonPropertyName("accounts")]
    public List<GetSharedAccountsDetail> Accounts { get; set; } = new();
}

/// <summary>
/// Lists the organizations the grantor shared its keys with.
/// </summary>
public class GetSharedOrgsParams
{
    [JsonPropertyName("grantor_account_id")]
    public string GrantorAccountId { get; set; } = string.Empty;
}

/// <summary>
/// One org grant: the organization may use the keys of the grantor. Dates are Unix seconds.
/// </summary>
public class GetSharedOrgDetail
{
    [JsonPropertyName("grantor_account_id")]
    public string GrantorAccountId { get; set; } = string.Empty;

    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("starts_on")]
    public long? StartsOn { get; set; }

    [JsonPropertyName("expires_on")]
    public long? ExpiresOn { get; set; }
}

/// <summary>
/// The org grants the grantor made.
/// </summary>
public class GetSharedOrgsResponse
{
    [JsonPropertyName("orgs")]
    public List<GetSharedOrgDetail> Orgs { get; set; } = new();
}

/// <summary>
/// The account removed by the request.
/// </summary>
public class DeleteAccountResponse
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("deleted")]
    public bool Deleted { get; set; }
}

/// <summary>
/// Moves an account under a new owner account.
/// </summary>
public class TransferAccountParams
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("target_account_id")]
    public string TargetAccountId { get; set; } = string.Empty;
}

/// <summary>
/// The transferred account with its former and its new owner.
/// </summary>
public class TransferAccountResult
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("previous_owner_account_id")]
    public string? PreviousOwnerAccountId { get; set; }

    [JsonPropertyName("owner_account_id")]
    public string OwnerAccountId { get; set; } = string.Empty;
}

/// <summary>
/// Sets an account's governance level, which slows its requests, for a while or until changed.
/// </summary>
public class GovernParams
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("governance_level")]
    public int GovernanceLevel { get; set; }

    /// <summary>
    /// Null keeps the level until it is changed again.
    /// </summary>
    [JsonPropertyName("duration_seconds")]
    public int? DurationSeconds { get; set; }

    /// <summary>
    /// Null is sent as an empty string.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Narrows the governance to one activation of the account; null covers all of them.
    /// </summary>
    [JsonPropertyName("activation_id")]
    public string? ActivationId { get; set; }
}

/// <summary>
/// The governance now in force on the account.
/// </summary>
public class GovernResponse
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("governance_level")]
    public int GovernanceLevel { get; set; }

    /// <summary>
    /// Unix seconds; null when the level holds until changed.
    /// </summary>
    [JsonPropertyName("expires_on")]
    public long? ExpiresOn { get; set; }
}
