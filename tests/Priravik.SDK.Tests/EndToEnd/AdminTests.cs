/*
 * Runs end-to-end tests of the admin commands through the SDK against the fixture's server. They
 * cover adding, reading, paging, updating, transferring and deleting accounts, and account and org
 * grants that open one account's keys to another until revoked. They also cover adding a child org
 * and governing an account. All tests share one class fixture and so one org, so each uses its own
 * account names. The tree test reads every page because other tests may add accounts meanwhile.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Models.Rules;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Tests.EndToEnd;

public class AdminTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The password hash is built from the account hash of the fixture's org and the name, so
    /// ConnectAsAsync can later sign in with the plain password.
    /// </summary>
    private NewAccount New(string name, string password = "pw")
        => new() { AccountId = name, Password = Cy4SDK.GeneratePasswordHash(Cy4SDK.GenerateAccountHash(fixture.OrgId, name), password) };

    [Fact]
    public async Task AddsGetsUpdatesTransfersAndDeletesAccounts()
    {
        await using var sdk = await fixture.ConnectAsync();
        var self = JwtValidation.TokenIdentity(sdk.State.Token).AccountId!;
        await sdk.Admin.AddAccountAsync(new AddAccountParams { Accounts = [New("alice"), New("bob")], PoolSize = 5, Flags = new AccountFlags { CreateKeysAllowed = true } });
        // carol is placed under alice, giving the tree a second level for the depth checks.
        await sdk.Admin.AddAccountAsync(new AddAccountParams { OwnerAccountId = "alice", Accounts = [New("carol")] });

        var accounts = (await sdk.Admin.GetAccountsAsync(new GetAccountsParams { AccountIds = ["alice", "carol"] })).Accounts;
        // Results are expected in the order of the requested ids.
        Assert.Equal([self, "alice"], accounts.Select(a => a.OwnerAccountId));
        Assert.True(accounts[0].Flags!.Active == true && accounts[0].Flags!.CreateKeysAllowed == true && accounts[0].KeyPool!.PoolSize == 5);

        // Other tests of the class may add accounts too, so the pages are read to the end.
        var tree = new List<GetAccountTreeDetail>();
        string? token = null;
        do
        {
            // A page size of 2 forces several pages; the loop ends when NextPageToken comes back
            // null.
            var page = await sdk.Admin.GetAccountTreeAsync(new GetAccountTreeParams { RootAccountId = self, PageSize = 2, PageToken = token });
            tree.AddRange(page.Accounts);
            token = page.NextPageToken;
        } while (token != null);
        // carol sits two levels below the root: the root's direct accounts are depth 1.
        Assert.Equal(("alice", 2), tree.Where(a => a.AccountId == "carol").Select(a => (a.OwnerAccountId, a.Depth)).Single());
        // The pages joined must hold as many accounts as one unpaged call.
        Assert.Equal((await sdk.Admin.GetAccountTreeAsync(new GetAccountTreeParams { RootAccountId = self })).Accounts.Count, tree.Count);
        // MaxDepth 1 keeps only direct accounts, so carol is cut off.
        Assert.DoesNotContain((await sdk.Admin.GetAccountTreeAsync(new GetAccountTreeParams { RootAccountId = self, MaxDepth = 1 })).Accounts, a => a.AccountId == "carol");

        var newPassword = New("alice", "new-pw").Password;
        await sdk.Admin.UpdateAccountAsync(new UpdateAccountParams { AccountId = "alice", NewPassword = newPassword, MaxGetKeys = 10, MaxCreateKeys = 20, ManageableBy = "bob", LinkedAccountIds = ["bob"] });
        await sdk.Admin.UpdateAccountAsync(new UpdateAccountParams
        {
            AccountId = "alice", ClearMaxGetKeys = true, RequestedGrants = new AccountFlags { PortalAccess = true },
            Rules = RootRulesForAccount.FromImmediate(new RuleSetForAccount { Rate = new AccessRateRulesForAccount { GetKeysPerMinute = 60 } }),
        });
        var alice = (await sdk.Admin.GetAccountsAsync(new GetAccountsParams { AccountIds = ["alice"] })).Accounts[0];
        Assert.True(alice.MaxGetKeys == null && alice.MaxCreateKeys == 20 && alice.ManageableBy == "bob" && alice.Flags!.PortalAccess == true);
        Assert.Equal(60, alice.Rules!.ImmediateRules!.Rate!.GetKeysPerMinute);
        Assert.Equal(["bob"], alice.LinkedAccountIds!);
        // Signing in with the new password proves it took effect; the empty block disposes the
        // connection at once.
        await using (await fixture.ConnectAsAsync("alice", "new-pw")) { }

        var moved = await sdk.Admin.TransferAccountAsync(new TransferAccountParams { AccountId = "carol", TargetAccountId = "bob" });
        Assert.Equal(("alice", "bob"), (moved.PreviousOwnerAccountId, moved.OwnerAccountId));
        Assert.True((await sdk.Admin.DeleteAccountAsync("carol"))!.Deleted);
        // Once deleted, carol can no longer be looked up; the server answers 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<CsaException>(() => sdk.Admin.GetAccountsAsync(new GetAccountsParams { AccountIds = ["carol"] }))).StatusCode);
        // A transfer with no TargetAccountId is refused with ValidationException.
        await Assert.ThrowsAsync<ValidationException>(() => sdk.Admin.TransferAccountAsync(new TransferAccountParams { AccountId = "bob" }));
    }

    [Fact]
    public async Task AccountAndOrgGrantsMakeKeysReadableUntilRevoked()
    {
        await using var sdk = await fixture.ConnectAsync();
        await sdk.Admin.AddAccountAsync(new AddAccountParams { Accounts = [New("grantor"), New("grantee")] });
        await using var grantor = await fixture.ConnectAsAsync("grantor", "pw");
        await using var grantee = await fixture.ConnectAsAsync("grantee", "pw");
        var ids = (await grantor.Keys.CreateAsync(new CreateKeysParams { Qty = 2 })).Results.Select(k => k.Id).ToList();
        // Counts how many of grantor's keys the grantee can read.
        async Task<int> Readable() => (await grantee.Keys.GetAttributesByAccountIdAsync("grantor")).Count;
        var grant = new AccountGrantsParams { AccountId = "grantor", AccessAccounts = ["grantee"], ExpiresOn = DateTime.UtcNow.AddHours(1) };
        var orgGrant = new OrgGrantsParams { AccountId = "grantor", AccessOrgs = [fixture.OrgId] };

        Assert.Equal(0, await Readable());
        await sdk.Admin.GrantAccountAccessAsync(grant);
        Assert.Equal(2, await Readable());
        Assert.Equal(ids, (await grantee.Keys.GetKeysByKeyIdsAsync(ids)).Results.Select(k => k.Id));
        var to = (await sdk.Admin.GetSharedAccountsGrantedToAsync("grantee")).Accounts.Single();
        Assert.True(to.GrantorAccountId == "grantor" && to.Active && to.ExpiresOn > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Revoking with the same parameters drops the grantee back to zero readable keys, yet the
        // grant stays listed as inactive.
        await sdk.Admin.RevokeAccountAccessAsync(grant);
        Assert.Equal(0, await Readable());
        Assert.False((await sdk.Admin.GetSharedAccountsGrantedByAsync("grantor")).Accounts.Single().Active);

        // The fixture's org is also grantee's org, since New builds every account in it, so an org
        // grant opens the keys as well.
        await sdk.Admin.GrantOrgAccessAsync(orgGrant);
        Assert.Equal(2, await Readable());
        // Single(o => o.Active) tolerates inactive entries left in the list.
        Assert.Equal(fixture.OrgId, (await sdk.Admin.GetSharedOrgsAsync(new GetSharedOrgsParams { GrantorAccountId = "grantor" })).Orgs.Single(o => o.Active).OrgId);
        await sdk.Admin.RevokeOrgAccessAsync(orgGrant);
        Assert.Equal(0, await Readable());
    }

    [Fact]
    public async Task AddsAnOrgAndGovernsAnAccount()
    {
        await using var sdk = await fixture.ConnectAsync();
        var org = await sdk.Admin.AddOrgAsync(new AddOrgParams { OrgName = "Branch", AdminEmail = "branch@example.com", MaxAccounts = 7 });
        var added = await sdk.Organization.GetOrganizationAsync(new GetOrganizationParams { OrgId = org.OrgId });
        // The child org's parent is the caller's org, and the admin email and account limit come
        // back as given.
        Assert.Equal(("Branch", fixture.OrgId, "branch@example.com", 7), (added.OrgName, added.ParentOrgId, added.AdminEmail, added.MaxAccounts));
        await Assert.ThrowsAsync<ValidationException>(() => sdk.Admin.AddOrgAsync(new AddOrgParams { OrgName = "No admin" }));

        await sdk.Admin.AddAccountAsync(new AddAccountParams { Accounts = [New("worker")] });
        // worker connects before being governed, so the refusal shows up on a later call.
        await using var worker = await fixture.ConnectAsAsync("worker", "pw");
        var governed = await sdk.Admin.GovernAsync(new GovernParams { AccountId = "worker", GovernanceLevel = 2, DurationSeconds = 30, Reason = "slow down" });
        Assert.Equal(2, governed.GovernanceLevel);
        // Allows 29 to 30 seconds left, since a clock second may pass between the server setting
        // the expiry and this check.
        Assert.InRange(governed.ExpiresOn!.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 29, 30);

        // The governed call fails with CsaGovernanceException, carrying the reason as its message
        // and the remaining delay in seconds.
        var refused = await Assert.ThrowsAsync<CsaGovernanceException>(() => worker.Keys.GetStatsAsync());
        Assert.Equal("slow down", refused.Message);
        Assert.InRange(refused.GovernanceDelay, 29, 30);
    }
}
