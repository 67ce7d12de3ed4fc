/*
 * Checks reporting endpoints against activity the test itself causes. Usage counts rise by the
 * requests it makes, the request log finds a refused call by its request id, and the billing
 * report grows by the keys it creates. Other tests of the class share the server, so each check
 * compares against a value read first.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Tests.EndToEnd;

public class ReportingTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task UsageCountsTheRequestsServed()
    {
        await using var sdk = await fixture.ConnectAsync();
        // The window spans an hour on either side of now, so its hourly buckets cover the calls
        // made below.
        var window = new UsageDataParams { FromDate = DateTime.UtcNow.AddHours(-1), ToDate = DateTime.UtcNow.AddHours(1), Metrics = ["get_key_stats"], Granularity = UsageDataGranularity.Hourly };
        // Sums the values of the one requested metric over every bucket in the window.
        async Task<long> Served() => (await sdk.Reporting.GetUsageDataAsync(window)).Data.Sum(d => d.Value);

        var before = await Served();
        await sdk.Keys.GetStatsAsync();
        await sdk.Keys.GetStatsAsync();
        // Two stats calls add exactly two to the metric's total.
        Assert.Equal(before + 2, await Served());

        var daily = await sdk.Reporting.GetUsageDataAsync(new UsageDataParams { FromDate = DateTime.UtcNow.AddDays(-1), ToDate = DateTime.UtcNow, Granularity = UsageDataGranularity.Daily });
        Assert.Equal(UsageDataGranularity.Daily, daily.Granularity);
        // Daily buckets start on whole days in Unix seconds, and an entry for get_api_token must
        // be among them.
        Assert.Contains(daily.Data, d => d.Metric == "get_api_token" && d.PeriodStart % 86400 == 0);
        // A window whose start lies after its end is rejected with a ValidationException.
        await Assert.ThrowsAsync<ValidationException>(() => sdk.Reporting.GetUsageDataAsync(new UsageDataParams { FromDate = DateTime.UtcNow, ToDate = DateTime.UtcNow.AddDays(-1) }));
    }

    [Fact]
    public async Task LogsTheRequestOfAnId()
    {
        await using var sdk = await fixture.ConnectAsync();
        // Asking for an unknown account fails, and the exception carries the request id used for
        // the lookup below.
        var refused = await Assert.ThrowsAsync<CsaException>(() => sdk.Admin.GetAccountsAsync(new GetAccountsParams { AccountIds = ["nobody"] }));

        var log = await sdk.Reporting.GetRequestLogAsync(new RequestLogParams { LookupRequestId = refused.RequestId!, ApproximateDate = DateTime.UtcNow });
        var entry = Assert.Single(log.Entries);
        // The logged entry records the endpoint, the 404 status and the calling account's id from
        // the token.
        Assert.Equal(("get_accounts", 404, JwtValidation.TokenIdentity(sdk.State.Token).AccountId), (entry.Endpoint, entry.Status, entry.AccountId));
        // Timestamp is a string that DateTimeOffset parses, and it must fall within the last
        // minute.
        Assert.InRange(DateTimeOffset.Parse(entry.Timestamp), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        // An approximate date three days off finds no entry for the id.
        Assert.Empty((await sdk.Reporting.GetRequestLogAsync(new RequestLogParams { LookupRequestId = refused.RequestId!, ApproximateDate = DateTime.UtcNow.AddDays(-3) })).Entries);
        // A date this far in the past is rejected outright instead of returning an empty log.
        await Assert.ThrowsAsync<ValidationException>(() => sdk.Reporting.GetRequestLogAsync(new RequestLogParams { LookupRequestId = refused.RequestId!, ApproximateDate = new DateTime(2024, 6, 1) }));
    }

    [Fact]
    public async Task BillsTheOrgsOwnUsage()
    {
        await using var sdk = await fixture.ConnectAsync();
        // Sums the create_keys quantities billed to the fixture's org only.
        long Created(BillingReport r) => r.Lines.Where(l => l.OrgId == fixture.OrgId && l.Item == "create_keys").Sum(l => l.Quantity);
        var before = await sdk.Reporting.GetBillingReportAsync();

        await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 3 });
        // IncludeChildren set to false limits the report to the fixture's org, which the last
        // assertion checks line by line.
        var after = await sdk.Reporting.GetBillingReportAsync(new GetBillingReportParams { OrgId = fixture.OrgId, IncludeChildren = false });
        Assert.Equal(Created(before) + 3, Created(after));
        // The total must equal the sum of the line amounts.
        Assert.Equal(after.Lines.Sum(l => l.Amount), after.Total);
        Assert.True(after.Total > before.Total);
        Assert.All(after.Lines, l => Assert.Equal(fixture.OrgId, l.OrgId));
    }
}
