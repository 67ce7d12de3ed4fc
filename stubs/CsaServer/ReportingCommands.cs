// Stand-in for the CSA service: usage, request log and billing, computed from the requests this server served.
using System.Globalization;
using System.Text.Json.Nodes;

namespace CsaServer;

internal static class ReportingCommands
{
    /// <summary>The price of one billed unit (a request, or a key where a request handles several).</summary>
    private const decimal UnitPrice = 0.001m;

    public static void Register(Dictionary<string, Command> commands)
    {
        commands["get_usage_data"] = GetUsageData;
        commands["get_request_log"] = GetRequestLog;
        commands["get_billing_report"] = GetBillingReport;
    }

    /// <summary>The caller's org's served requests per metric (command) and day or hour; answered raw, as JSON text in data.</summary>
    private static JsonNode GetUsageData(Call call, JsonObject p)
    {
        var (from, to) = ((long?)p["from_date"] ?? long.MinValue, (long?)p["to_date"] ?? long.MaxValue);
        var granularity = (string?)p["granularity"];
        long period = granularity switch { "daily" => 86400, "hourly" => 3600, _ => throw new CsaError(400, "granularity must be daily or hourly") };
        if (from > to)
            throw new CsaError(400, "from_date must be before to_date");
        var metrics = p["metrics"]?.AsArray().Select(m => (string)m!).ToList() ?? [];
        lock (call.State.Sync)
        {
            var rows = call.State.Log
                .Where(e => e.OrgId == call.Caller.OrgId && e.Status < 300 && (metrics.Count == 0 || metrics.Contains(e.Command)))
                .Select(e => (e.Command, At: e.At.ToUnixTimeSeconds()))
                .Where(e => e.At >= from && e.At <= to)
                .GroupBy(e => (e.Command, Start: e.At - e.At % period))
                .OrderBy(g => g.Key.Start).ThenBy(g => g.Key.Command)
                .Select(g => (JsonNode)new JsonObject { ["metric"] = g.Key.Command, ["period_start"] = g.Key.Start, ["value"] = g.Count() });
            return Raw(new JsonObject { ["granularity"] = granularity, ["data"] = new JsonArray(rows.ToArray()) });
        }
    }

    /// <summary>The log of a request served for the caller's org; an approximate date narrows it to a day either side.</summary>
    private static JsonNode GetRequestLog(Call call, JsonObject p)
    {
        var id = (string?)p["lookup_request_id"];
        DateTimeOffset? near = (string?)p["approximate_date"] is { } date ? DateTimeOffset.Parse(date) : null;
        lock (call.State.Sync)
        {
            var entries = call.State.Log
                .Where(e => e.RequestId == id && e.OrgId == call.Caller.OrgId && (near == null || (e.At - near.Value).Duration() <= TimeSpan.FromDays(1)))
                .Select(e => (JsonNode)new JsonObject
                {
                    ["request_id"] = e.RequestId,
                    ["timestamp"] = e.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                    ["account_id"] = e.AccountId,
                    ["endpoint"] = e.Command,
                    ["status"] = e.Status,
                });
            return Raw(new JsonObject { ["entries"] = new JsonArray(entries.ToArray()) });
        }
    }

    /// <summary>One line per org and command served, priced per unit, for the org and, when asked, the orgs below it.</summary>
    private static JsonNode GetBillingReport(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var org = call.State.AdminOrg(call, (string?)p["org_id"]);
            var orgs = ((bool?)p["include_children"] ?? true ? call.State.SubOrgs(org.Id).Select(c => c.Org.Id) : []).Prepend(org.Id).ToList();
            var lines = call.State.Log
                .Where(e => e.Status < 300 && orgs.Contains(e.OrgId!))
                .GroupBy(e => (OrgId: e.OrgId!, e.Command))
                .OrderBy(g => orgs.IndexOf(g.Key.OrgId)).ThenBy(g => g.Key.Command)
                .Select(g => (g.Key, Quantity: g.Sum(e => (long)e.Qty)))
                .Select(l => new JsonObject { ["org_id"] = l.Key.OrgId, ["item"] = l.Key.Command, ["quantity"] = l.Quantity, ["amount"] = l.Quantity * UnitPrice })
                .ToList();
            return new JsonObject
            {
                ["lines"] = new JsonArray(lines.ToArray<JsonNode>()),
                ["total"] = lines.Sum(l => (decimal)l["amount"]!),
            };
        }
    }

    /// <summary>Raw-path answers carry the result as JSON text in data, unencrypted.</summary>
    private static JsonObject Raw(JsonObject result) => new() { ["data"] = result.ToJsonString() };
}
