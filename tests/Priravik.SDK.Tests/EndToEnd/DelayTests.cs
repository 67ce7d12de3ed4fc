/*
 * Checks two delay behaviours end to end against the fixture's server. A governance refusal makes
 * the SDK hold its own later sends for that account until the reported delay is over, and the
 * adaptive-delay option resends a poll that the server answered too early. Both tests count served
 * commands in the server's shared log, which tells a real send apart from one the SDK held back.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

public class DelayTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Counts log entries for one command under the server state's Sync lock, the same lock these
    /// tests take for every other change to that state.
    /// </summary>
    private int Served(string command)
    {
        lock (fixture.Server.State.Sync)
            return fixture.Server.State.Log.Count(e => e.Command == command);
    }

    [Fact]
    public async Task AGovernedAccountIsHeldBackForTheGovernanceDelay()
    {
        await using var sdk = await fixture.ConnectAsync();
        var admin = fixture.Server.State.FindByHash(sdk.Config.Account)!;
        // The account is governed for thirty seconds from now, so the refusal below reports a
        // delay of 29 or 30 seconds, depending on how much time has already passed.
        lock (fixture.Server.State.Sync)
            admin.GovernedUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        try
        {
            var refused = await Assert.ThrowsAsync<CsaGovernanceException>(() => sdk.Keys.GetStatsAsync());
            Assert.InRange(refused.GovernanceDelay, 29, 30);
        }
        finally
        {
            // Cleared in finally so that a failed assertion does not leave the shared server
            // refusing this account in later tests of the class.
            lock (fixture.Server.State.Sync)
                admin.GovernedUntil = null;
        }

        // The server would serve it now, but the SDK holds its own sends until the delay is over.
        var served = Served("get_key_stats");
        var held = await Assert.ThrowsAsync<CsaGovernanceException>(() => sdk.Keys.GetStatsAsync());
        Assert.InRange(held.GovernanceDelay, 1, 30);
        // An unchanged count proves that the second refusal came from the SDK and never reached
        // the server.
        Assert.Equal(served, Served("get_key_stats"));
    }

    [Fact]
    public async Task TheAdaptiveTunerResendsAnEarlyPoll()
    {
        await using var sdk = await fixture.ConnectAsync(configure: b => b.WithAdaptiveDelay());
        var key = (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 1 })).Results[0];
        // Evicting the new key from the SDK's cache forces the fetch below to go to the server.
        sdk.Keys.EvictCachedKeys([key.Id]);
        var served = Served("get_keys");

        fixture.Server.HoldResults = true;
        var fetched = await sdk.Keys.GetKeysByKeyIdsAsync([key.Id]);

        Assert.Equal(key.Key, fetched.Results[0].Key);
        Assert.False(fixture.Server.HoldResults);
        // Exactly two get_keys sends reach the server: the early poll and the tuner's resend. The
        // flag reads false again afterwards, so only one answer was held back.
        Assert.Equal(served + 2, Served("get_keys"));

        // Without the tuner an early poll is the caller's error.
        await using var plain = await fixture.ConnectAsync();
        fixture.Server.HoldResults = true;
        var early = await Assert.ThrowsAsync<CsaException>(() => plain.Keys.GetStatsAsync());
        // Without the tuner, the held result surfaces as a 404 from the server.
        Assert.Equal(404, early.StatusCode);
    }
}
