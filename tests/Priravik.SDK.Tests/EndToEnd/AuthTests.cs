/*
 * Runs end-to-end tests of activation and tokens against the fixture's server. Every protocol
 * version must activate and then fetch the keys it created, and activation with no version
 * configured must end up with T2 keys. Tokens must be kept while valid, replaced when forced or
 * when the refresh margin covers their life, and fetched from another region when the home region
 * is muted. Reported version support and token expiry are checked too.
 */
using CsaServer;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

public class AuthTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Theory]
    [InlineData(ProtocolVersion.R1)]
    [InlineData(ProtocolVersion.H1)]
    [InlineData(ProtocolVersion.T1)]
    [InlineData(ProtocolVersion.Q1)]
    [InlineData(ProtocolVersion.T2)]
    public async Task ActivatesEachProtocolVersionThenFetchesKeys(ProtocolVersion version)
    {
        await using var sdk = await fixture.ConnectAsync(version);

        var created = await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 2 });
        // validateHash asks the SDK to check each fetched key's hash too.
        var fetched = await sdk.Keys.GetKeysByKeyIdsAsync(created.Results.Select(k => k.Id).ToList(), validateHash: true);

        Assert.NotNull(sdk.State.ProtocolKeys);
        // The fetched keys must match the created ones, in the same order.
        Assert.Equal(created.Results.Select(k => k.Key), fetched.Results.Select(k => k.Key));
    }

    [Fact]
    public async Task ActivatesAsT2WhenNoProtocolVersionIsConfigured()
    {
        await using var sdk = Cy4SDK.CreateBuilder().WithCredentials(fixture.Server.Endpoint, fixture.OrgId, fixture.Account, fixture.Password).WithMemoryStorage().Build();
        sdk.Config.ProtocolVersion = null;

        // Activation runs explicitly here, before the authorization that follows.
        await sdk.Auth.ActivateClientAsync();
        await sdk.EnsureAuthorizedAsync();

        Assert.IsType<T2ProtocolKeys>(sdk.State.ProtocolKeys);
    }

    [Fact]
    public async Task RefreshesTokensAndRetriesAnotherRegionWhenOneIsMuted()
    {
        await using var sdk = await fixture.ConnectAsync(configure: b => b.WithRegionalRetry(new RegionalRetryPolicy { Regions = [CsaServerApp.DefaultRegion, "eu-1"] }));
        var first = sdk.State.Token;
        // An unforced call keeps a token that is still valid.
        await sdk.EnsureAuthorizedAsync();
        Assert.Equal(first, sdk.State.Token);
        await sdk.EnsureAuthorizedAsync(force: true);
        Assert.NotEqual(first, sdk.State.Token);

        // Only get_api_token and get_keys fail over; the key is made before the home region goes quiet.
        var keys = await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 1 });
        // Muting the home region leaves only eu-1 to answer the token refresh and the key fetch.
        fixture.Server.MutedRegions.Add(CsaServerApp.DefaultRegion);
        try
        {
            var before = sdk.State.Token;
            await sdk.EnsureAuthorizedAsync(force: true);
            Assert.NotEqual(before, sdk.State.Token);
            Assert.Single((await sdk.Keys.GetKeysByKeyIdsAsync([keys.Results[0].Id])).Results);
        }
        finally
        {
            // Cleared in finally so a failed assertion cannot leave the region muted for the other
            // tests sharing the fixture.
            fixture.Server.MutedRegions.Clear();
        }

        // With a refresh margin longer than the token lives, every call refreshes it first.
        await using var refreshing = await fixture.ConnectAsync(configure: b => b.WithAutoRefresh(new TokenRefreshPolicy { MarginSeconds = 7200 }));
        var token = refreshing.State.Token;
        await refreshing.Keys.GetStatsAsync();
        Assert.NotEqual(token, refreshing.State.Token);
    }

    [Fact]
    public async Task ReportsVersionSupportAndTokenExpiry()
    {
        await using var sdk = await fixture.ConnectAsync();

        Assert.Equal("3.6.0", sdk.CsaVersion());
        Assert.True(sdk.Supports("get_keys"));
        Assert.True(sdk.Supports("sum_keys"));
        var expiry = sdk.GetTokenInfo()!.Expiry;
        // The window of 50 to 70 minutes accepts a lifetime of about an hour without depending on
        // its exact length.
        Assert.InRange(expiry, DateTimeOffset.UtcNow.AddMinutes(50), DateTimeOffset.UtcNow.AddMinutes(70));
    }
}
