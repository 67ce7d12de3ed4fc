/*
 * Turns administrative requests on accounts, organizations, grants and governance into JSON
 * payloads and posts each one through the split-endpoint handler to a fixed endpoint constant.
 * Each public method follows the same path: optionally validate the parameters, build a JsonObject
 * with snake_case keys, await _handler.Cy4FetchAsync with the caller's cancellation token, and
 * then either ignore the reply or return its Data. Methods that return a result throw
 * ValidationException when Data comes back null, except DeleteAccountAsync, which passes a null
 * Data through. The class keeps nothing between calls beyond its two injected references, so the
 * methods need no particular call order.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Core.Validation;
using Priravik.SDK.Http.Protocol;

namespace Priravik.SDK.Http.Services;

/// <summary>Administration service backed by the HTTP transport.</summary>
internal class AdminService : IAdminService
{
    private readonly ICy4SDK _sdk;
    /// <summary>
    /// Carries every request this class makes; each method hands it the payload, an endpoint
    /// constant and the cancellation token through Cy4FetchAsync.
    /// </summary>
    private readonly ICsaSplitEndpointHandler _handler;

    public AdminService(ICy4SDK sdk, ICsaSplitEndpointHandler handler)
    {
        _sdk = sdk;
        _handler = handler;
    }

    public async Task AddAccountAsync(AddAccountParams parameters, CancellationToken ct = default)
    {
        // Validation runs first, before the flags are read or any payload is built or sent.
        RequestValidators.Validate(parameters);
        // Active and LoginAllowed default to true when the caller leaves them null, and every
        // other flag is copied as given. For example, Active null with LoginAllowed false yields
        // Active true and LoginAllowed false.
        var flags = new AccountFlags
        {
            Active = parameters.Flags.Active ?? true,
            LoginAllowed = parameters.Flags.LoginAllowed ?? true,
            OrgAdmin = parameters.Flags.OrgAdmin,
            Admin = parameters.Flags.Admin,
            PortalAccess = parameters.Flags.PortalAccess,
            SupportAccess = parameters.Flags.SupportAccess,
            FinancialAccess = parameters.Flags.FinancialAccess,
            CreateKeysAllowed = parameters.Flags.CreateKeysAllowed,
            ClientActivated = parameters.Flags.ClientActivated,
            ForcePasswordReset = parameters.Flags.ForcePasswordReset,
            OwnKeysAllowed = parameters.Flags.OwnKeysAllowed,
            GetAllKeysEnabled = parameters.Flags.GetAllKeysEnabled,
            PoolKeysEnabled = parameters.Flags.PoolKeysEnabled,
            AcceptsCrossOrgKeyTransfers = parameters.Flags.AcceptsCrossOrgKeyTransfers,
            LinkingAllowed = parameters.Flags.LinkingAllowed,
            IsAi = parameters.Flags.IsAi,
            Cle = parameters.Flags.Cle,
        };

        // All six keys are always written; a null OwnerAccountId becomes a JSON null value rather
        // than a missing key, unlike the optional fields in AddOrgAsync.
        var payload = new JsonObject
        {
            ["owner_account_id"] = parameters.OwnerAccountId,
            ["flags"] = PayloadBuilder.ToJsonNode(flags),
            ["govern"] = PayloadBuilder.ToJsonNode(parameters.Govern),
            ["rules"] = PayloadBuilder.ToJsonNode(parameters.Rules),
            ["accounts"] = PayloadBuilder.ToJsonNode(parameters.Accounts),
            ["pool_size"] = parameters.PoolSize,
        };

        // The reply is not inspected, so the task completes as soon as the handler call returns.
        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.ADD_ACCOUNT, ct);
    }

    public async Task<GetAccountsResponse> GetAccountsAsync(GetAccountsParams parameters, CancellationToken ct = default)
    {
        RequestValidators.Validate(parameters);
        // Each id becomes one element of account_ids, in the caller's order; ids "a1" and "b2"
        // yield ["a1","b2"].
        var payload = new JsonObject
        {
            ["account_ids"] = new JsonArray(parameters.AccountIds.Select(id => JsonValue.Create(id)).ToArray()),
        };
        var response = await _handler.Cy4FetchAsync<GetAccountsResponse, JsonObject>(payload, CsaSplitEndpoints.GET_ACCOUNTS, ct);
        // A reply without Data is treated as a failed call and surfaces as ValidationException, so
        // callers never receive null from this method.
        if (response.Data is null)
        {
            throw new ValidationException("Get accounts failed - invalid response");
        }
        return response.Data;
    }

    public async Task<GetAccountTreeResponse> GetAccountTreeAsync(GetAccountTreeParams parameters, CancellationToken ct = default)
    {
        // Only root_account_id is always sent; depth and paging keys are added only when set, so
        // they are absent from the payload rather than null.
        var payload = new JsonObject
        {
            ["root_account_id"] = parameters.RootAccountId,
        };

        if (parameters.MaxDepth is not null)
        {
            payload["max_depth"] = parameters.MaxDepth.Value;
        }
        if (parameters.PageSize is not null)
        {
            payload["page_size"] = parameters.PageSize.Value;
        }
        // Both null and empty PageToken leave page_token out, so the empty string produces the
        // same payload as null.
        if (!string.IsNullOrEmpty(parameters.PageToken))
        {
            payload["page_token"] = parameters.PageToken;
        }

        var response = await _handler.Cy4FetchAsync<GetAccountTreeResponse, JsonObject>(payload, CsaSplitEndpoints.GET_ACCOUNT_TREE, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Get account tree failed - invalid response");
        }
        return response.Data;
    }

    public async Task<GetSharedAccountsResponse> GetSharedAccountsGrantedToAsync(string granteeAccountId, CancellationToken ct = default)
    {
        // Shares GET_SHARED_ACCOUNTS with GetSharedAccountsGrantedByAsync; the key name,
        // grantee_account_id here versus grantor_account_id there, is all that distinguishes the
        // two requests.
        var payload = new JsonObject
        {
            ["grantee_account_id"] = granteeAccountId,
        };
        var response = await _handler.Cy4FetchAsync<GetSharedAccountsResponse, JsonObject>(payload, CsaSplitEndpoints.GET_SHARED_ACCOUNTS, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Get shared accounts failed - invalid response");
        }
        return response.Data;
    }

    public async Task<GetSharedAccountsResponse> GetSharedAccountsGrantedByAsync(string grantorAccountId, CancellationToken ct = default)
    {
        var payload = new JsonObject
        {
            ["grantor_account_id"] = grantorAccountId,
        };
        var response = await _handler.Cy4FetchAsync<GetSharedAccountsResponse, JsonObject>(payload, CsaSplitEndpoints.GET_SHARED_ACCOUNTS, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Get shared accounts failed - invalid response");
        }
        return response.Data;
    }

    public async Task<GetSharedOrgsResponse> GetSharedOrgsAsync(GetSharedOrgsParams parameters, CancellationToken ct = default)
    {
        // Uses the same grantor_account_id key as GetSharedAccountsGrantedByAsync, but a different
        // endpoint and response type.
        var payload = new JsonObject
        {
            ["grantor_account_id"] = parameters.GrantorAccountId,
        };
        var response = await _handler.Cy4FetchAsync<GetSharedOrgsResponse, JsonObject>(payload, CsaSplitEndpoints.GET_SHARED_ORGS, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Get shared organizations failed - invalid response");
        }
        return response.Data;
    }

    public async Task<DeleteAccountResponse?> DeleteAccountAsync(string accountId, CancellationToken ct = default)
    {
        var payload = new JsonObject
        {
            ["account_id"] = accountId,
        };
        // Unlike the other result-returning methods, a null Data is returned as is instead of
        // throwing, which is why the return type is nullable.
        var response = await _handler.Cy4FetchAsync<DeleteAccountResponse, JsonObject>(payload, CsaSplitEndpoints.DELETE_ACCOUNT, ct);
        return response.Data;
    }

    public async Task UpdateAccountAsync(UpdateAccountParams parameters, CancellationToken ct = default)
    {
        // Keys in the initializer are always present even when their value is null, while the keys
        // added below appear only when set.
        RequestValidators.Validate(parameters);
        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["owner_account_id"] = parameters.OwnerAccountId,
            ["requested_grants"] = PayloadBuilder.ToJsonNode(parameters.RequestedGrants),
            ["new_password"] = parameters.NewPassword,
            ["govern"] = PayloadBuilder.ToJsonNode(parameters.Govern),
            ["rules"] = PayloadBuilder.ToJsonNode(parameters.Rules),
            ["pool_size"] = parameters.PoolSize,
        };

        if (parameters.ManageableBy is not null)
        {
            payload["manageable_by"] = parameters.ManageableBy;
        }

        // A null list leaves linked_account_ids out, but an empty list sends [], so the two
        // produce different requests.
        if (parameters.LinkedAccountIds is not null)
        {
            payload["linked_account_ids"] = new JsonArray(
                parameters.LinkedAccountIds.Select(id => JsonValue.Create(id)).ToArray());
        }

        // The clear flag wins over a supplied limit: ClearMaxGetKeys true with MaxGetKeys 50 sends
        // 0, clear false with 50 sends 50, and clear false with null sends no key at all.
        if (parameters.ClearMaxGetKeys)
        {
            payload["max_get_keys"] = 0;
        }
        else if (parameters.MaxGetKeys is not null)
        {
            payload["max_get_keys"] = parameters.MaxGetKeys.Value;
        }

        // Same precedence as max_get_keys, applied independently, so one limit can be cleared
        // while the other is set.
        if (parameters.ClearMaxCreateKeys)
        {
            payload["max_create_keys"] = 0;
        }
        else if (parameters.MaxCreateKeys is not null)
        {
            payload["max_create_keys"] = parameters.MaxCreateKeys.Value;
        }

        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.UPDATE_ACCOUNT, ct);
    }

    public async Task GrantAccountAccessAsync(AccountGrantsParams parameters, CancellationToken ct = default)
    {
        RequestValidators.Validate(parameters);
        // Both bounds pass through NormalizeToUnixTimestamp; a null result leaves the matching key
        // out of the payload instead of sending null.
        var starts = DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn);
        var expires = DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn);

        // active true marks this as a grant; RevokeAccountAccessAsync posts the same shape with
        // active false to the same ACCOUNT_GRANTS endpoint.
        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["access_accounts"] = new JsonArray(parameters.AccessAccounts.Select(a => JsonValue.Create(a)).ToArray()),
            ["active"] = true,
        };
        if (starts is not null)
        {
            payload["starts_on"] = starts.Value;
        }
        if (expires is not null)
        {
            payload["expires_on"] = expires.Value;
        }

        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.ACCOUNT_GRANTS, ct);
    }

    public async Task RevokeAccountAccessAsync(AccountGrantsParams parameters, CancellationToken ct = default)
    {
        // Revocation sends no starts_on or expires_on and calls no validator, so only the account,
        // the listed access accounts and active false are sent.
        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["access_accounts"] = new JsonArray(parameters.AccessAccounts.Select(a => JsonValue.Create(a)).ToArray()),
            ["active"] = false,
        };
        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.ACCOUNT_GRANTS, ct);
    }

    public async Task GrantOrgAccessAsync(OrgGrantsParams parameters, CancellationToken ct = default)
    {
        RequestValidators.Validate(parameters);
        // includeWindow true lets the builder add the normalized start and expiry keys.
        var payload = BuildOrgGrantsPayload(parameters, active: true, includeWindow: true);
        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.ORG_GRANTS, ct);
    }

    public async Task RevokeOrgAccessAsync(OrgGrantsParams parameters, CancellationToken ct = default)
    {
        // includeWindow false makes the builder return before the dates are normalized, so
        // StartsOn and ExpiresOn are ignored here.
        var payload = BuildOrgGrantsPayload(parameters, active: false, includeWindow: false);
        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.ORG_GRANTS, ct);
    }

    public async Task<AddOrgResult> AddOrgAsync(AddOrgParams parameters, CancellationToken ct = default)
    {
        // This method checks its own required fields instead of calling RequestValidators: a null
        // or empty org name or admin email throws before any payload is built.
        if (string.IsNullOrEmpty(parameters.OrgName) || string.IsNullOrEmpty(parameters.AdminEmail))
        {
            throw new ValidationException("org_name and admin_email are required.");
        }

        // service_begins_on and service_ends_on are always present, as JSON null when unset; every
        // key below is added only when its value is set.
        var payload = new JsonObject
        {
            ["org_name"] = parameters.OrgName,
            ["admin_email"] = parameters.AdminEmail,
            ["service_begins_on"] = parameters.ServiceBeginsOn,
            ["service_ends_on"] = parameters.ServiceEndsOn,
        };

        if (parameters.Flags is not null)
        {
            payload["flags"] = PayloadBuilder.ToJsonNode(parameters.Flags);
        }
        if (parameters.Rules is not null)
        {
            payload["rules"] = PayloadBuilder.ToJsonNode(parameters.Rules);
        }
        if (parameters.MaxGetKeys is not null)
        {
            payload["max_get_keys"] = parameters.MaxGetKeys.Value;
        }
        if (parameters.MaxCreateKeys is not null)
        {
            payload["max_create_keys"] = parameters.MaxCreateKeys.Value;
        }
        if (parameters.MaxAccounts is not null)
        {
            payload["max_accounts"] = parameters.MaxAccounts.Value;
        }
        if (parameters.MaxSubOrgs is not null)
        {
            payload["max_sub_orgs"] = parameters.MaxSubOrgs.Value;
        }
        if (parameters.TokenValiditySeconds is not null)
        {
            payload["token_validity_seconds"] = parameters.TokenValiditySeconds.Value;
        }
        if (parameters.GetKeysMin is not null)
        {
            payload["get_keys_min"] = parameters.GetKeysMin.Value;
        }
        if (parameters.GetKeysMax is not null)
        {
            payload["get_keys_max"] = parameters.GetKeysMax.Value;
        }
        if (parameters.CreateKeysMin is not null)
        {
            payload["create_keys_min"] = parameters.CreateKeysMin.Value;
        }
        if (parameters.CreateKeysMax is not null)
        {
            payload["create_keys_max"] = parameters.CreateKeysMax.Value;
        }
        if (parameters.Govern is not null)
        {
            // Govern here is read through .Value as an optional scalar, unlike the PayloadBuilder
            // conversion used for Govern in AddAccountAsync and UpdateAccountAsync.
            payload["govern"] = parameters.Govern.Value;
        }
        if (parameters.CanCreateOrgs is not null)
        {
            payload["can_create_orgs"] = parameters.CanCreateOrgs.Value;
        }
        if (parameters.PartialGetKeysAllowed is not null)
        {
            payload["partial_get_keys_allowed"] = parameters.PartialGetKeysAllowed.Value;
        }
        if (parameters.ResendProtocolKeysAllowed is not null)
        {
            payload["resend_protocol_keys_allowed"] = parameters.ResendProtocolKeysAllowed.Value;
        }
        if (parameters.ApiVersion is not null)
        {
            payload["api_version"] = parameters.ApiVersion.Value;
        }
        // URLs are skipped when null or empty, matching the page_token handling in
        // GetAccountTreeAsync.
        if (!string.IsNullOrEmpty(parameters.ForgotPasswordUrl))
        {
            payload["forgot_password_url"] = parameters.ForgotPasswordUrl;
        }
        if (!string.IsNullOrEmpty(parameters.UpdatePasswordUrl))
        {
            payload["update_password_url"] = parameters.UpdatePasswordUrl;
        }

        var response = await _handler.Cy4FetchAsync<AddOrgResult, JsonObject>(payload, CsaSplitEndpoints.ADD_ORG, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Add organization failed - invalid response");
        }
        return response.Data;
    }

    public async Task<TransferAccountResult> TransferAccountAsync(TransferAccountParams parameters, CancellationToken ct = default)
    {
        // Both ids must be non-empty; a null or empty one throws ValidationException before
        // anything is sent.
        if (string.IsNullOrEmpty(parameters.AccountId) || string.IsNullOrEmpty(parameters.TargetAccountId))
        {
            throw new ValidationException("account_id and target_account_id are required.");
        }

        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["target_account_id"] = parameters.TargetAccountId,
        };
        var response = await _handler.Cy4FetchAsync<TransferAccountResult, JsonObject>(payload, CsaSplitEndpoints.TRANSFER_ACCOUNT, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Transfer account failed - invalid response");
        }
        return response.Data;
    }

    public async Task<GovernResponse> GovernAsync(GovernParams parameters, CancellationToken ct = default)
    {
        // reason falls back to the empty string so that key always carries a string; the other
        // values are written as given, null included.
        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["governance_level"] = parameters.GovernanceLevel,
            ["duration_seconds"] = parameters.DurationSeconds,
            ["reason"] = parameters.Reason ?? string.Empty,
            ["activation_id"] = parameters.ActivationId,
        };
        var response = await _handler.Cy4FetchAsync<GovernResponse, JsonObject>(payload, CsaSplitEndpoints.GOVERN, ct);
        if (response.Data is null)
        {
            throw new ValidationException("Govern failed - invalid response");
        }
        return response.Data;
    }

    /// <summary>
    /// Builds the shared payload for org grant and revoke calls: account_id, access_orgs in the
    /// caller's order, and the active flag, plus an optional start and expiry window.
    /// </summary>
    private static JsonObject BuildOrgGrantsPayload(OrgGrantsParams parameters, bool active, bool includeWindow)
    {
        var payload = new JsonObject
        {
            ["account_id"] = parameters.AccountId,
            ["access_orgs"] = new JsonArray(parameters.AccessOrgs.Select(org => JsonValue.Create(org)).ToArray()),
            ["active"] = active,
        };
        // Revocation returns here, so its dates are neither normalized nor sent.
        if (!includeWindow)
        {
            return payload;
        }

        var starts = DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn);
        var expires = DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn);
        // As in GrantAccountAccessAsync, a null normalized timestamp drops its key rather than
        // sending null.
        if (starts is not null)
        {
            payload["starts_on"] = starts.Value;
        }
        if (expires is not null)
        {
            payload["expires_on"] = expires.Value;
        }
        return payload;
    }
}
