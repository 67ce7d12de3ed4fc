/*
 * Fetches usage data and request-log entries through the handler's raw execute path, and billing
 * reports through Cy4FetchAsync. Each raw call makes one new request id and puts it, together with
 * the activation id from SDK state, into both the keys and claims objects. The same id is also
 * passed to ExecuteRawAsync. The reply is parsed twice: first as an envelope whose Data is a JSON
 * string, then that string as the typed result. Either step coming back empty raises a
 * ValidationException, and date inputs are checked before any request is sent.
 */
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Http.Models;
using Priravik.SDK.Http.Protocol;

namespace Priravik.SDK.Http.Services;

internal class ReportingService : IReportingService
{
    private readonly ICy4SDK _sdk;
    private readonly ICsaSplitEndpointHandler _handler;
    private static readonly DateTime MinRequestLogDate = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime MaxRequestLogDate = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public ReportingService(ICy4SDK sdk, ICsaSplitEndpointHandler handler)
    {
        _sdk = sdk;
        _handler = handler;
    }

    public async Task<UsageDataResponse> GetUsageDataAsync(UsageDataParams parameters, CancellationToken ct = default)
    {
        var requestId = Guid.NewGuid().ToString();
        var normalizedFromDate = DateHelpers.NormalizeToUnixTimestamp(parameters.FromDate);
        var normalizedToDate = DateHelpers.NormalizeToUnixTimestamp(parameters.ToDate);

        // The check compares the normalized timestamps, so equal from and to dates are accepted.
        if (normalizedFromDate > normalizedToDate)
            throw new ValidationException("from_date must be before to_date.");

        // A null Metrics list is sent as an empty array, not omitted.
        var metricsArray = new JsonArray(
            (parameters.Metrics ?? new List<string>()).Select(m => JsonValue.Create(m)).ToArray());

        var keys = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["from_date"] = normalizedFromDate,
            ["to_date"] = normalizedToDate,
            ["metrics"] = metricsArray,
            ["granularity"] = parameters.Granularity.ToString().ToLowerInvariant()
        };

        var claims = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId
        };

        var rawResponseJson = await _handler.ExecuteRawAsync(
            CsaSplitEndpoints.GET_USAGE_DATA,
            keys,
            claims,
            requestId,
            ct);

        var rawResponse = PayloadBuilder.Deserialize<CsaRawResponse>(rawResponseJson);
        // A missing envelope or empty Data string throws before the inner parse is attempted.
        if (rawResponse == null || string.IsNullOrEmpty(rawResponse.Data))
            throw new ValidationException("Get usage data failed - no data in response");

        var response = PayloadBuilder.Deserialize<UsageDataResponse>(rawResponse.Data);
        if (response == null)
            throw new ValidationException("Get usage data failed - invalid response");

        return response;
    }

    public async Task<RequestLogResponse> GetRequestLogAsync(RequestLogParams parameters, CancellationToken ct = default)
    {
        if (parameters.ApproximateDate.HasValue)
        {
            var normalizedDate = NormalizeUtc(parameters.ApproximateDate.Value);
            // NormalizeUtc is applied before comparing with the fixed UTC bounds, and both bounds
            // are inclusive, so a value exactly on either one passes.
            if (normalizedDate < MinRequestLogDate || normalizedDate > MaxRequestLogDate)
                throw new ValidationException(
                    "approximate_date must be between 2025-01-01T00:00:00Z and 2100-01-01T00:00:00Z.");
        }

        var requestId = Guid.NewGuid().ToString();
        var keys = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["lookup_request_id"] = parameters.LookupRequestId
        };
        if (parameters.ApproximateDate.HasValue)
            keys["approximate_date"] = DateHelpers.ToIsoStringUtc(parameters.ApproximateDate.Value);
        var claims = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId
        };

        var rawResponseJson = await _handler.ExecuteRawAsync(
            CsaSplitEndpoints.GET_REQUEST_LOG,
            keys,
            claims,
            requestId,
            ct);

        var rawResponse = PayloadBuilder.Deserialize<CsaRawResponse>(rawResponseJson);
        if (rawResponse == null || string.IsNullOrEmpty(rawResponse.Data))
            throw new ValidationException("Get request log failed - no data in response");

        // The inner Data string is parsed as the log response; a null result throws instead of
        // returning null.
        var response = PayloadBuilder.Deserialize<RequestLogResponse>(rawResponse.Data);
        if (response == null)
            throw new ValidationException("Get request log failed - invalid response");

        return response;
    }

    public async Task<BillingReport> GetBillingReportAsync(GetBillingReportParams? parameters = null, CancellationToken ct = default)
    {
        // With null parameters, org_id is sent as JSON null and include_children defaults to true.
        var payload = new JsonObject
        {
            ["org_id"] = parameters?.OrgId,
            ["include_children"] = parameters?.IncludeChildren ?? true
        };

        var response = await _handler.Cy4FetchAsync<BillingReport, JsonObject>(payload, CsaSplitEndpoints.GET_BILLING_REPORT, ct);
        // A null Data throws rather than passing null to the caller.
        if (response.Data == null)
            throw new ValidationException("Get billing report failed - invalid response");
        return response.Data;
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // Unspecified values are relabeled as UTC without shifting the clock time; Local values
        // are converted, so a Local time at UTC+2 moves back two hours, and UTC values are
        // unchanged.
        return value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
    }
}
