/*
 * Checks rule sets for orgs and accounts. It covers the JSON forms for immediate and scheduled
 * rules, how RulesResolver merges an org set with an account set, and how a schedule picks the
 * entry in force at a given UTC time.
 */
using System.Text.Json;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Models.Rules;
using Priravik.SDK.Core.Rules;

namespace Priravik.SDK.Tests.Local;

public class RulesTests
{
    [Fact]
    public void BothRuleFormsRoundTripThroughTheConverters()
    {
        var immediate = """{"geo":{"lock":true,"action":"notify","allow":["DE"]}}""";
        var scheduled = """[{"start":"2026-01-01T00:00:00Z","rules":{"ip":{"resolve":"extend","deny":["10.0.0.1"]}}}]""";

        // The object form is read as immediate rules, and the array form as a list of scheduled
        // entries.
        var org = JsonSerializer.Deserialize(immediate, CoreJsonContext.Default.RootRulesForOrg)!;
        var account = JsonSerializer.Deserialize(scheduled, CoreJsonContext.Default.RootRulesForAccount)!;

        Assert.False(org.IsScheduled);
        Assert.True(org.ImmediateRules!.Geo!.Lock);
        Assert.True(account.IsScheduled);
        Assert.Equal(ResolutionStrategy.Extend, account.ScheduledRules![0].Rules.Ip!.Resolve);
        // Serializing back must give the input text exactly, so property names, their order and
        // the enum spellings all round-trip.
        Assert.Equal(immediate, JsonSerializer.Serialize(org, CoreJsonContext.Default.RootRulesForOrg));
        Assert.Equal(scheduled, JsonSerializer.Serialize(account, CoreJsonContext.Default.RootRulesForAccount));
    }

    [Fact]
    public void ResolverLocksReplacesAndExtends()
    {
        // The org locks its geo rules, so the account's Replace for geo is ignored. The unlocked
        // IP and rate rules follow the account's strategies.
        var org = new RuleSetForOrg
        {
            Geo = new GeoLocationRulesForOrg { Allow = ["DE"], Lock = true },
            Ip = new IPAddressRulesForOrg { Allow = ["10.0.0.1"] },
            Rate = new AccessRateRulesForOrg { ApiCallsPerMinute = 10 },
        };
        var account = new RuleSetForAccount
        {
            Geo = new GeoLocationRulesForAccount { Allow = ["FR"], Resolve = ResolutionStrategy.Replace },
            Ip = new IPAddressRulesForAccount { Allow = ["10.0.0.2"], Resolve = ResolutionStrategy.Extend },
            Rate = new AccessRateRulesForAccount { ApiCallsPerMinute = 5, Resolve = ResolutionStrategy.Replace },
        };

        var resolved = RulesResolver.ResolveRuleSets(org, account);

        Assert.Equal(["DE"], resolved.Geo!.Allow);
        // Extend appends the account's list after the org's.
        Assert.Equal(["10.0.0.1", "10.0.0.2"], resolved.Ip!.Allow);
        // Replace takes the account's rate of 5 over the org's 10.
        Assert.Equal(5, resolved.Rate!.ApiCallsPerMinute);
        // Neither side set an action, and the resolved geo rule carries Deactivate.
        Assert.Equal(ViolationAction.Deactivate, resolved.Geo.Action);
    }

    [Fact]
    public void ScheduleTakesTheLatestStartedEntry()
    {
        // Three entries are given in start order. The time below falls after the second entry
        // starts and before the third, so the second wins.
        var org = RootRulesForOrg.FromScheduled(
        [
            new ScheduledRuleSetForOrg { Start = "2026-01-01T00:00:00Z", Rules = { Geo = new GeoLocationRulesForOrg { Allow = ["DE"] } } },
            new ScheduledRuleSetForOrg { Start = "2026-06-01T00:00:00Z", Rules = { Geo = new GeoLocationRulesForOrg { Allow = ["FR"] } } },
            new ScheduledRuleSetForOrg { Start = "2027-01-01T00:00:00Z", Rules = { Geo = new GeoLocationRulesForOrg { Allow = ["IT"] } } },
        ]);

        var resolved = RulesResolver.ResolveScheduledRuleSets(org, new RootRulesForAccount(), new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(["FR"], resolved.Geo!.Allow);
        // Before the first entry starts, no org entry is in force, so there are no geo rules.
        Assert.Null(RulesResolver.GetCurrentOrgRules(org, new DateTime(2025, 1, 1)).Geo);

        // A UTC start is compared as UTC on a machine in another zone too: at 03:00 UTC the June
        // entries have started, though it is not yet 09:00 in Tokyo.
        var account = RootRulesForAccount.FromScheduled([new ScheduledRuleSetForAccount { Start = "2026-06-01T00:00:00Z", Rules = { Ip = new IPAddressRulesForAccount { Allow = ["10.0.0.2"] } } }]);
        // TZ is saved here and restored in finally, with the zone cache cleared each time, so the
        // changed zone does not leak into other tests of the process.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // ClearCachedData makes the runtime read the local zone again after TZ changes.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var early = RulesResolver.ResolveScheduledRuleSets(org, account, new DateTime(2026, 6, 1, 3, 0, 0, DateTimeKind.Utc));
            Assert.Equal(["FR"], early.Geo!.Allow);
            // The account's entry started three hours before the given time in UTC, so its IP rule
            // is merged in.
            Assert.Equal(["10.0.0.2"], early.Ip!.Allow);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
