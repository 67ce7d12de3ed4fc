/*
 * Turns organization, scrub, SIEM and cluster-health requests into JSON bodies and sends each
 * through the split-endpoint handler's Cy4FetchAsync with the matching endpoint constant. Optional
 * parameters are added only when they carry a value, so unset fields are left out of the body
 * instead of being sent as null. Methods that return data hand back the response's Data property,
 * while UpdateOrganizationAsync does not read its response. Apart from the injected handler, no
 * state is kept between calls.
 */
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Models.Rules;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Http.Protocol;

namespace Priravik.SDK.Http.Services;

internal class OrganizationService : IOrganizationService
{
    private readonly ICy4SDK _sdk;
    private readonly ICsaSplitEndpointHandler _handler;

    public OrganizationService(ICy4SDK sdk, ICsaSplitEndpointHandler handler)
    {
        _sdk = sdk;
        _handler = handler;
    }

    public async Task<GetOrganizationResponse> GetOrganizationAsync(GetOrganizationParams parameters, CancellationToken ct = default)
    {
        // org_id is set unconditionally, so a null OrgId is sent as a JSON null instead of being
        // omitted.
        var payload = new JsonObject
        {
            ["org_id"] = parameters.OrgId
        };

        var response = await _handler.Cy4FetchAsync<GetOrganizationResponse, JsonObject>(payload, CsaSplitEndpoints.GET_ORGANIZATION, ct);
        return response.Data;
    }

    public async Task<GetOrgTreeResponse> GetOrgTreeAsync(GetOrgTreeParams parameters, CancellationToken ct = default)
    {
        var payload = new JsonObject();
        // An empty string is treated like null and omitted for the root id and page token, but a
        // page size is sent whenever it has a value, including zero.
        if (!string.IsNullOrEmpty(parameters.RootOrgId)) payload["root_org_id"] = parameters.RootOrgId;
        if (parameters.PageSize.HasValue) payload["page_size"] = parameters.PageSize.Value;
        if (!string.IsNullOrEmpty(parameters.PageToken)) payload["page_token"] = parameters.PageToken;

        var response = await _handler.Cy4FetchAsync<GetOrgTreeResponse, JsonObject>(payload, CsaSplitEndpoints.GET_ORG_TREE, ct);
        return response.Data;
    }

    public async Task UpdateOrganizationAsync(UpdateOrganizationParams parameters, CancellationToken ct = default)
    {
        // ServiceEndsOn is converted through DateHelpers into the Unix timestamp form the body
        // carries.
        var normalizedServiceEndsOn = DateHelpers.NormalizeToUnixTimestamp(parameters.ServiceEndsOn);

        // These three fields are always present, and the rules are turned into a JSON node by
        // PayloadBuilder.
        var payload = new JsonObject
        {
            ["org_id"] = parameters.OrgId,
            ["rules"] = PayloadBuilder.ToJsonNode(parameters.Rules),
            ["service_ends_on"] = normalizedServiceEndsOn
        };
        // Each limit and flag is checked with HasValue, so false and 0 are sent as explicit
        // values, unlike unset properties, which are left out.
        if (parameters.MinKeyPoolSize.HasValue) payload["min_key_pool_size"] = parameters.MinKeyPoolSize.Value;
        if (parameters.AcknowledgeSmallPoolSize.HasValue) payload["acknowledge_small_pool_size"] = parameters.AcknowledgeSmallPoolSize.Value;
        if (parameters.MaxAccounts.HasValue) payload["max_accounts"] = parameters.MaxAccounts.Value;
        if (parameters.MaxGetKeys.HasValue) payload["max_get_keys"] = parameters.MaxGetKeys.Value;
        if (parameters.MaxCreateKeys.HasValue) payload["max_create_keys"] = parameters.MaxCreateKeys.Value;
        if (parameters.GetKeysMin.HasValue) payload["get_keys_min"] = parameters.GetKeysMin.Value;
        if (parameters.GetKeysMax.HasValue) payload["get_keys_max"] = parameters.GetKeysMax.Value;
        if (parameters.CreateKeysMin.HasValue) payload["create_keys_min"] = parameters.CreateKeysMin.Value;
        if (parameters.CreateKeysMax.HasValue) payload["create_keys_max"] = parameters.CreateKeysMax.Value;
        if (parameters.MaxSubOrgs.HasValue) payload["max_sub_orgs"] = parameters.MaxSubOrgs.Value;
        if (parameters.Disabled.HasValue) payload["disabled"] = parameters.Disabled.Value;
        if (parameters.DisableKeyAccess.HasValue) payload["disable_key_access"] = parameters.DisableKeyAccess.Value;
        if (parameters.Govern.HasValue) payload["govern"] = parameters.Govern.Value;

        // The response is fetched as a plain JsonObject and then dropped; the task completes once
        // the handler call does.
        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(payload, CsaSplitEndpoints.UPDATE_ORGANIZATION, ct);
    }

    public async Task<ScrubSettings> GetScrubSettingsAsync(GetScrubSettingsParams? parameters = null, CancellationToken ct = default)
    {
        var payload = new JsonObject();
        // Parameters may be null; the comparison with true then fails, the field is skipped, and
        // an empty object is sent.
        if (parameters?.TotalKeys.HasValue == true) payload["total_keys"] = parameters.TotalKeys.Value;

        var response = await _handler.Cy4FetchAsync<ScrubSettings, JsonObject>(payload, CsaSplitEndpoints.GET_SCRUB_SETTINGS, ct);
        return response.Data;
    }

    public async Task<ScrubSettings> UpdateScrubSettingsAsync(UpdateScrubSettingsParams parameters, CancellationToken ct = default)
    {
        // If no setting has a value, the update sends an empty object.
        var payload = new JsonObject();
        if (parameters.Enabled.HasValue) payload["enabled"] = parameters.Enabled.Value;
        if (parameters.CycleDays.HasValue) payload["cycle_days"] = parameters.CycleDays.Value;
        if (parameters.IntervalMinutes.HasValue) payload["interval_minutes"] = parameters.IntervalMinutes.Value;
        if (parameters.SpotCheckPercent.HasValue) payload["spot_check_percent"] = parameters.SpotCheckPercent.Value;
        if (parameters.MaxKeysPerRun.HasValue) payload["max_keys_per_run"] = parameters.MaxKeysPerRun.Value;

        var response = await _handler.Cy4FetchAsync<ScrubSettings, JsonObject>(payload, CsaSplitEndpoints.UPDATE_SCRUB_SETTINGS, ct);
        return response.Data;
    }

    public async Task<SiemSettings> GetSiemSettingsAsync(CancellationToken ct = default)
    {
        // A read-only call with nothing to select sends an empty body.
        var response = await _handler.Cy4FetchAsync<SiemSettings, JsonObject>(new JsonObject(), CsaSplitEndpoints.GET_SIEM_SETTINGS, ct);
        return response.Data;
    }

    public async Task<SiemSettings> UpdateSiemSettingsAsync(UpdateSiemSettingsParams parameters, CancellationToken ct = default)
    {
        var payload = new JsonObject();
        if (parameters.Enabled.HasValue) payload["enabled"] = parameters.Enabled.Value;
        // Reference-typed settings are checked against null instead of HasValue, so an empty
        // string is still sent.
        if (parameters.Transport != null) payload["transport"] = parameters.Transport;
        if (parameters.Endpoint != null) payload["endpoint"] = parameters.Endpoint;
        if (parameters.Format != null) payload["format"] = parameters.Format;
        if (parameters.Facility.HasValue) payload["facility"] = parameters.Facility.Value;
        if (parameters.MinSeverity.HasValue) payload["min_severity"] = parameters.MinSeverity.Value;
        if (parameters.Credential != null) payload["credential"] = parameters.Credential;
        // An empty ExportFields list sends an empty array, which the body distinguishes from
        // leaving the field out.
        if (parameters.ExportFields != null) payload["export_fields"] = new JsonArray(parameters.ExportFields.Select(f => JsonValue.Create(f)).ToArray());

        var response = await _handler.Cy4FetchAsync<SiemSettings, JsonObject>(payload, CsaSplitEndpoints.UPDATE_SIEM_SETTINGS, ct);
        return response.Data;
    }

    public async Task<ClusterHealthResponse> GetClusterHealthAsync(CancellationToken ct = default)
    {
        // Cluster health takes no parameters and is fetched with an empty body.
        var response = await _handler.Cy4FetchAsync<ClusterHealthResponse, JsonObject>(new JsonObject(), CsaSplitEndpoints.GET_CLUSTER_HEALTH, ct);
        return response.Data;
    }
}
