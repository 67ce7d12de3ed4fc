/*
 * Exercises organization management through the SDK against the fixture's server. It reads and
 * updates the fixture's own org, adds child orgs and pages through the org tree, round-trips scrub
 * and SIEM settings, and reads cluster health. The server object is shared by the whole test
 * class, so a test that changes it, such as muting a region, undoes the change in finally.
 */
using CsaServer;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

public class OrganizationTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task GetsUpdatesAndPagesThroughOrganizations()
    {
        await using var sdk = await fixture.ConnectAsync();
        // An empty params object reads the caller's own org, which is the fixture's root org and
        // has no parent.
        var own = await sdk.Organization.GetOrganizationAsync(new GetOrganizationParams());
        Assert.Equal(fixture.OrgId, own.OrgId);
        Assert.Null(own.ParentOrgId);

        var endsOn = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await sdk.Organization.UpdateOrganizationAsync(new UpdateOrganizationParams { ServiceEndsOn = endsOn, MaxAccounts = 50, DisableKeyAccess = false });
        var updated = await sdk.Organization.GetOrganizationAsync(new GetOrganizationParams { OrgId = fixture.OrgId });
        // ServiceEndsOn comes back as Unix seconds, so the DateTime that was sent is converted the
        // same way before comparing.
        Assert.Equal((new DateTimeOffset(endsOn).ToUnixTimeSeconds(), 50, false), (updated.ServiceEndsOn!.Value, updated.MaxAccounts!.Value, updated.DisableKeyAccess!.Value));

        var children = new List<string>();
        // Three children are added in a known order. Two pages of size two must return them in
        // that order, with the third child alone on the second page.
        foreach (var name in new[] { "north", "south", "west" })
            children.Add((await sdk.Admin.AddOrgAsync(new AddOrgParams { OrgName = name, AdminEmail = name + "@example.com" })).OrgId);
        var first = await sdk.Organization.GetOrgTreeAsync(new GetOrgTreeParams { PageSize = 2 });
        // The first request omits RootOrgId. This one names the root explicitly and carries the
        // first page's token.
        var rest = await sdk.Organization.GetOrgTreeAsync(new GetOrgTreeParams { RootOrgId = fixture.OrgId, PageSize = 2, PageToken = first.NextPageToken });
        Assert.Equal(children, first.Children.Concat(rest.Children).Select(c => c.OrgId));
        // Every listed child sits directly under the fixture's org, at depth one.
        Assert.All(first.Children.Concat(rest.Children), c => Assert.True(c.Depth == 1 && c.ParentOrgId == fixture.OrgId));
        // A missing token after the last child marks the end of the tree.
        Assert.Null(rest.NextPageToken);

        // An unknown org id surfaces as a CsaException with status 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<CsaException>(() => sdk.Organization.GetOrganizationAsync(new GetOrganizationParams { OrgId = "no-such-org" }))).StatusCode);
    }

    [Fact]
    public async Task ScrubAndSiemSettingsComeBackAsSet()
    {
        await using var sdk = await fixture.ConnectAsync();
        // The interval minutes are captured first because the update does not set them, and the
        // reread must return them unchanged.
        var intervals = (await sdk.Organization.GetScrubSettingsAsync()).IntervalMinutes;
        var scrub = await sdk.Organization.UpdateScrubSettingsAsync(new UpdateScrubSettingsParams { Enabled = true, CycleDays = 7, SpotCheckPercent = 2.5 });
        // Passing TotalKeys on the reread must leave the stored settings as they were.
        // Assert.Equivalent then compares the update's answer with the reread, member by member.
        var reread = await sdk.Organization.GetScrubSettingsAsync(new GetScrubSettingsParams { TotalKeys = 1000 });
        Assert.Equal((true, 7, 2.5, intervals), (reread.Enabled, reread.CycleDays, reread.SpotCheckPercent, reread.IntervalMinutes));
        Assert.Equivalent(scrub, reread);

        var siem = await sdk.Organization.UpdateSiemSettingsAsync(new UpdateSiemSettingsParams
        {
            Enabled = true, Transport = "tcp", Endpoint = "siem.example.com:514", Format = "cef", Facility = 16, MinSeverity = 4,
            Credential = "secret", ExportFields = ["account_id", "endpoint"],
        });
        var siemReread = await sdk.Organization.GetSiemSettingsAsync();
        Assert.Equivalent(siem, siemReread);
        // Transport and facility come back exactly as sent, not just equivalent in shape.
        Assert.Equal(("tcp", 16), (siemReread.Transport, siemReread.Facility!.Value));
        // The export field list keeps its order.
        Assert.Equal(["account_id", "endpoint"], siemReread.ExportFields!);
    }

    [Fact]
    public async Task ReportsTheServersOwnCellsAndTheirHealth()
    {
        await using var sdk = await fixture.ConnectAsync();
        var cell = Assert.Single((await sdk.Organization.GetClusterHealthAsync()).Cells);
        // With no muted regions, the server reports a single healthy cell whose id is its own
        // endpoint.
        Assert.True(cell.Healthy && cell.CellId == fixture.Server.Endpoint);

        fixture.Server.MutedRegions.Add("eu-1");
        try
        {
            var cells = (await sdk.Organization.GetClusterHealthAsync()).Cells;
            // Muting eu-1 makes the server list it as a second, unhealthy cell after the default
            // region.
            Assert.Equal([(CsaServerApp.DefaultRegion, true), ("eu-1", false)], cells.Select(c => (c.Region, c.Healthy)));
        }
        finally
        {
            // Removed in finally so that later tests of the class again see one cell.
            fixture.Server.MutedRegions.Remove("eu-1");
        }
    }
}
