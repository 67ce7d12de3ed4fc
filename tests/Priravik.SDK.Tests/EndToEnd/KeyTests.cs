/*
 * Covers the key lifecycle through the SDK against the fixture's server. This includes creating
 * keys singly and in bulk, fetching them by key or by account, reading and updating attributes,
 * and deleting, restoring and purging them, as well as the session cache that serves repeat
 * fetches. All tests of the class share one server and one account, so each test makes its own
 * keys. Checks use supersets or before-and-after differences rather than absolute totals.
 */
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Tests.EndToEnd;

public class KeyTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task CreatesAndFetchesKeysByIdsAndAccounts()
    {
        await using var sdk = await fixture.ConnectAsync();
        // The token carries the account id that the by-account queries below take.
        var self = JwtValidation.TokenIdentity(sdk.State.Token).AccountId!;

        var created = await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 2, MaxUses = 9 });
        // 120 keys take two create batches (limit 100) and three get batches (limit 50).
        var bulk = await sdk.Keys.CreateBulkAsync(new CreateKeysParams { Qty = 120 });
        Assert.Equal(120, bulk.Count);
        var ids = bulk.Results.Select(k => k.Id).ToList();

        var fetched = await sdk.Keys.GetKeysByKeyIdsAsync(ids, validateHash: true);
        var byAccount = await sdk.Keys.GetKeysByAccountIdAsync(self, validateHash: true);
        var byAccounts = await sdk.Keys.GetKeysByAccountIdsAsync([self, self]);

        // Results come back in the order of the requested ids, even though they span three get
        // batches.
        Assert.Equal(ids, fetched.Results.Select(k => k.Id));
        Assert.All(fetched.Results, k => Assert.True(k.Key.Length >= 200 && HashGenerators.VerifyKeyHash(k.Key, k.Hash!)));
        // The by-account listing must include every key this test created. It may hold more, since
        // other tests of the class create keys for the same account.
        Assert.Superset(created.Results.Select(k => k.Id).Concat(ids).ToHashSet(), byAccount.Results.Select(k => k.Id).ToHashSet());
        // Listing the same account twice yields the same count as listing it once, so a repeated
        // account id adds no duplicate keys.
        Assert.Equal(byAccount.Count, byAccounts.Count);
        // MaxUses set at creation shows up again in the by-account listing.
        Assert.Equal(9, byAccount.Results.Single(k => k.Id == created.Results[0].Id).MaxUses);
    }

    [Fact]
    public async Task ReadsAndUpdatesAttributes()
    {
        await using var sdk = await fixture.ConnectAsync();
        var self = JwtValidation.TokenIdentity(sdk.State.Token).AccountId!;
        var ids = (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 2 })).Results.Select(k => k.Id).ToList();

        // One update retires both keys, caps their uses at three and grants access to the account
        // named reader.
        await sdk.Keys.UpdateAsync(new UpdateKeysParams { KeyIds = ids, Flags = new KeyFlags { Retired = true }, MaxUses = 3, Accounts = ["reader"], Access = true });
        var attributes = await sdk.Keys.GetAttributesByKeyIdsAsync(ids);
        var byAccount = await sdk.Keys.GetAttributesByAccountIdAsync("reader");
        var byAccounts = await sdk.Keys.GetAttributesByAccountIdsAsync([self, "reader"]);

        Assert.All(attributes.Results, k => Assert.True(k.Flags!.Retired == true && k.MaxUses == 3 && k.Accounts!.Contains("reader")));
        // Only the two updated keys were granted to reader, so its listing matches them exactly.
        Assert.Equal(ids.ToHashSet(), byAccount.Results.Select(k => k.Id).ToHashSet());
        // The listing for both accounts must contain the two updated keys. It also holds other
        // keys this account owns.
        Assert.Superset(ids.ToHashSet(), byAccounts.Results.Select(k => k.Id).ToHashSet());

        // The cached copy still says the key is active until it is evicted.
        sdk.Keys.EvictCachedKeys(ids);
        // After eviction, the fetch reaches the server and sees the retired flag set by the
        // update.
        Assert.All((await sdk.Keys.GetKeysByKeyIdsAsync(ids)).Results, k => Assert.True(k.Flags!.Retired));
    }

    [Fact]
    public async Task DeletesRestoresPurgesAndCounts()
    {
        await using var sdk = await fixture.ConnectAsync();
        var self = JwtValidation.TokenIdentity(sdk.State.Token).AccountId!;
        var ids = (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 3 })).Results.Select(k => k.Id).ToList();
        // Stats are read before any change, so the differences below hold whatever keys earlier
        // tests left on the shared server.
        var before = await sdk.Keys.GetStatsAsync();

        Assert.Equal(3, (await sdk.Keys.DeleteAsync(ids)).Count);
        Assert.Equal(ids.ToHashSet(), (await sdk.Keys.GetDeletedAsync(new GetDeletedKeysParams { KeyIds = ids })).Results.Select(k => k.KeyId).ToHashSet());
        // Restoring the first key leaves two deleted, which is why purging all three ids reports a
        // count of two.
        Assert.Equal(ids[..1], (await sdk.Keys.RestoreAsync(ids[..1])).KeyIds);
        Assert.Equal(2, (await sdk.Keys.PurgeAsync(ids)).Count);
        var deleted = await sdk.Keys.GetDeletedAsync(new GetDeletedKeysParams { Accounts = [self] });
        var after = await sdk.Keys.GetStatsAsync();

        // Neither the purged keys nor the restored one appear among this account's deleted keys.
        Assert.DoesNotContain(deleted.Results, k => ids.Contains(k.KeyId));
        // Totals drop only by the two purged keys. The restored key counts as active again, so
        // active keys drop by two as well.
        Assert.Equal(before.TotalKeys - 2, after.TotalKeys);
        Assert.Equal(before.ActiveKeys - 2, after.ActiveKeys);
        // The restored key is reachable only through the owning account. The purged key has no
        // access path at all.
        Assert.Equal([[self]], (await sdk.Keys.GetAccessPathsAsync(new GetAccessPathsParams { KeyId = ids[0] })).Paths);
        Assert.Empty((await sdk.Keys.GetAccessPathsAsync(new GetAccessPathsParams { KeyId = ids[1] })).Paths);
    }

    [Fact]
    public async Task ServesRepeatFetchesFromTheSessionCacheEncryptedOrNot()
    {
        // A key deleted on the server is still returned while the session cache holds it.
        await using var sdk = await fixture.ConnectAsync();
        var keys = (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 3 })).Results;
        await sdk.Keys.DeleteAsync([keys[0].Id]);
        Assert.Equal(keys[0].Key, (await sdk.Keys.GetKeysByKeyIdsAsync([keys[0].Id])).Results.Single().Key);
        // With no cache encryption key set, session storage holds the key text in plain form under
        // the key's id.
        Assert.Contains(keys[0].Key, sdk.StorageService.Session.GetItem(keys[0].Id));

        // A second connection of the account replaces the first one's activation.
        await using var encrypted = await fixture.ConnectAsync();
        // Naming one of the account's own keys as the cache encryption key keeps the raw key text
        // out of session storage, while reads still return the key.
        encrypted.KeyCacheEncryptionKeyId = keys[2].Id;
        await encrypted.Keys.GetKeysByKeyIdsAsync([keys[1].Id]);
        await encrypted.Keys.DeleteAsync([keys[1].Id]);
        Assert.Equal(keys[1].Key, (await encrypted.Keys.GetKeysByKeyIdsAsync([keys[1].Id])).Results.Single().Key);
        Assert.DoesNotContain(keys[1].Key, encrypted.StorageService.Session.GetItem(keys[1].Id));
    }
}
