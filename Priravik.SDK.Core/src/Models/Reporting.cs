using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// The window and metrics of a usage query. The dates are sent as Unix seconds, and a date of
/// unspecified kind counts as UTC.
/// </summary>
public class UsageDataParams
{
    [JsonPropertyName("from_date")]
    public DateTime? FromDate { get; set; }

    [JsonPropertyName("to_date")]
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Metric names such as get_keys or create_keys; null is sent as an empty list.
    /// </summary>
    [JsonPropertyName("metrics")]
    public List<string>? Metrics { get; set; }

    [JsonPropertyName("granularity")]
    public UsageDataGranularity Granularity { get; set; }
}

/// <summary>
/// One metric's value over one day or hour, starting at PeriodStart (Unix seconds).
/// </summary>
public class MetricData
{
    [JsonPropertyName("metric")]
    public string Metric { get; set; } = string.Empty;

    [JsonPropertyName("period_start")]
    public long PeriodStart { get; set; }

    [JsonPropertyName("value")]
    public long Value { get; set; }
}

/// <summary>
/// The usage rows of the window, one per metric and period.
/// </summary>
public class UsageDataResponse
{
    [JsonPropertyName("granularity")]
    public UsageDataGranularity Granularity { get; set; }

    [JsonPropertyName("data")]
    public List<MetricData> Data { get; set; } = new();
}

/// <summary>
/// Looks up the log of one earlier request by its id; the approximate date, when given, must
/// fall between 2025 and 2100.
/// </summary>
public class RequestLogParams
{
    [JsonPropertyName("lookup_request_id")]
    public string LookupRequestId { get; set; } = string.Empty;

    [JsonPropertyName("approximate_date")]
    public DateTime? ApproximateDate { get; set; }
}

/// <summary>
/// One step the service logged while handling a request.
/// </summary>
public class RequestLogEntry
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// ISO 8601 in UTC, the form approximate_date is sent in.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;

    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int Status { get; set; }
}

/// <summary>
/// The log entries of the request looked up.
/// </summary>
public class RequestLogResponse
{
    [JsonPropertyName("entries")]
    public List<RequestLogEntry> Entries { get; set; } = new();
}

/// <summary>
/// Null org id asks for the caller's organization; children are included unless told otherwise.
/// </summary>
public class GetBillingReportParams
{
    [JsonPropertyName("org_id")]
    public string? OrgId { get; set; }

    [JsonPropertyName("include_children")]
    public bool? IncludeChildren { get; set; }
}

/// <summary>
/// One billed item of one organization: how many were served and what they cost.
/// </summary>
public class BillingReportLine
{
    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    [JsonPropertyName("item")]
    public string Item { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public long Quantity { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }
}

/// <summary>
/// What the organizations were billed, line by line, with the total of the lines.
/// </summary>
public class BillingReport
{
    [JsonPropertyName("lines")]
    public List<BillingReportLine> Lines { get; set; } = new();

    [JsonPropertyName("total")]
    public decimal Total { get; set; }
}
