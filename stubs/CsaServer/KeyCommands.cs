// Stand-in for the CSA service: key creation, retrieval, lifecycle, access paths, stats and NLE sums.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Priravik.SDK.Core;
using Priravik.SDK.Crypto.Encoding;

namespace CsaServer;

internal static class KeyCommands
{
    /// <summary>The batch limits this server enforces and announces in its tokens.</summary>
    public const int MaxGetKeys = 50, MaxCreateKeys = 100;

    /// <summary>Bytes of key material: encryption needs at least 100.</summary>
    private const int KeyBytes = 128;

    public static void Register(Dictionary<string, Command> commands)
    {
        commands["create_keys"] = CreateKeys;
        commands["get_keys"] = (call, p) => Listing(Readable(call, p, MaxGetKeys).Select(k => Describe(k, true)));
        commands["get_key_attributes"] = (call, p) => Listing(Readable(call, p, int.MaxValue).Select(k => Describe(k, false)));
        commands["update_keys"] = UpdateKeys;
        commands["delete_keys"] = (call, p) => Lifecycle(call, p, k => !k.Deleted, k => k.DeletedOn = Now());
        commands["restore_keys"] = (call, p) => Lifecycle(call, p, k => k.Deleted, k => k.DeletedOn = null);
        commands["purge_keys"] = (call, p) => Lifecycle(call, p, k => k.Deleted, k => call.State.Keys.Remove(k.KeyId));
        commands["get_deleted_keys"] = GetDeletedKeys;
        commands["get_access_paths"] = GetAccessPaths;
        commands["get_key_stats"] = GetKeyStats;
        commands["sum_keys"] = SumKeys;
    }

    private static JsonNode CreateKeys(Call call, JsonObject p)
    {
        var qty = (int?)p["qty"] ?? 0;
        if (qty is < 1 or > MaxCreateKeys)
            throw new CsaError(400, $"qty must be between 1 and {MaxCreateKeys}");
        lock (call.State.Sync)
        {
            var ownerAccount = call.State.Find((string?)p["owner_id"] ?? call.Caller.Id);
            if (ownerAccount == null || !Manages(call, ownerAccount.Id))
                throw new CsaError(403, "keys cannot be created for that owner");
            var created = new List<KeyRecord>();
            for (var i = 0; i < qty; i++)
            {
                var key = new KeyRecord
                {
                    KeyId = Guid.NewGuid().ToString(),
                    Material = HexEncoder.Encode(RandomNumberGenerator.GetBytes(KeyBytes)),
                    OwnerId = ownerAccount.Id,
                    Accounts = Ids(p["accounts"]),
                    Retired = (bool?)p["flags"]?["retired"],
                    StartsOn = (long?)p["starts_on"],
                    ExpiresOn = (long?)p["expires_on"],
                    MaxUses = (int?)p["max_uses"],
                    Active = (bool?)p["active"] ?? true,
                };
                call.State.Keys[key.KeyId] = key;
                created.Add(key);
            }
            return Listing(created.Select(k => Describe(k, true)));
        }
    }

    /// <summary>The keys named by <c>key_ids</c>, or those of the <c>accounts</c>, that the caller may read.</summary>
    private static List<KeyRecord> Readable(Call call, JsonObject p, int maxIds)
    {
        var ids = Ids(p["key_ids"]);
        var accounts = Ids(p["accounts"]);
        if (ids.Count > maxIds)
            throw new CsaError(400, $"at most {maxIds} key ids per request");
        lock (call.State.Sync)
        {
            var keys = ids.Count > 0
                ? ids.Select(id => call.State.Keys.GetValueOrDefault(id)).OfType<KeyRecord>()
                : call.State.Keys.Values.Where(k => accounts.Contains(k.OwnerId) || k.Accounts.Any(accounts.Contains));
            return keys.Where(k => !k.Deleted && k.CanRead(call.State, call.Caller)).ToList();
        }
    }

    private static JsonNode? UpdateKeys(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            foreach (var key in Managed(call, p))
            {
                if ((string?)p["owner_id"] is { } ownerId)
                {
                    var owner = call.State.Find(ownerId);
                    if (owner == null || !Manages(call, owner.Id))
                        throw new CsaError(403, "keys cannot be given to that owner");
                    key.OwnerId = owner.Id;
                }
                var accounts = Ids(p["accounts"]);
                key.Accounts = (bool?)p["access"] == false
                    ? key.Accounts.Except(accounts).ToList()
                    : key.Accounts.Union(accounts).ToList();
                if (p["flags"]?["retired"] is { } retired) key.Retired = (bool)retired;
                if (p["starts_on"] is { } startsOn) key.StartsOn = (long)startsOn;
                if (p["expires_on"] is { } expiresOn) key.ExpiresOn = (long)expiresOn;
                if (p["max_uses"] is { } maxUses) key.MaxUses = (int)maxUses;
                if (p["active"] is { } active) key.Active = (bool)active;
            }
        }
        return new JsonObject();
    }

    /// <summary>Applies one lifecycle step to the named keys the caller manages that are in the right state.</summary>
    private static JsonNode Lifecycle(Call call, JsonObject p, Func<KeyRecord, bool> applies, Action<KeyRecord> step)
    {
        lock (call.State.Sync)
        {
            var keys = Managed(call, p).Where(applies).ToList();
            keys.ForEach(step);
            return new JsonObject { ["count"] = keys.Count, ["key_ids"] = new JsonArray(keys.Select(k => (JsonNode)k.KeyId).ToArray()) };
        }
    }

    private static JsonNode GetDeletedKeys(Call call, JsonObject p)
    {
        var ids = Ids(p["key_ids"]);
        var accounts = Ids(p["accounts"]);
        lock (call.State.Sync)
        {
            var deleted = call.State.Keys.Values.Where(k => k.Deleted && Manages(call, k.OwnerId)
                && (ids.Count == 0 || ids.Contains(k.KeyId)) && (accounts.Count == 0 || accounts.Contains(k.OwnerId)));
            return Listing(deleted.Select(k => (JsonNode)new JsonObject { ["key_id"] = k.KeyId, ["owner_id"] = k.OwnerId, ["deleted_on"] = k.DeletedOn }));
        }
    }

    /// <summary>
    /// How the subject (the caller unless named) reaches a key or another account's keys: as owner
    /// (a path of itself alone), or through the owner (owner then subject) by being listed on the key
    /// or granted access.
    /// </summary>
    private static JsonNode GetAccessPaths(Call call, JsonObject p)
    {
        var subject = (string?)p["subject_account_id"] ?? call.Caller.Id;
        var paths = new JsonArray();
        void Add(params string[] path) => paths.Add(new JsonArray(path.Select(a => (JsonNode)a).ToArray()));
        lock (call.State.Sync)
        {
            if ((string?)p["key_id"] is { } keyId && call.State.Keys.GetValueOrDefault(keyId) is { Deleted: false } key)
            {
                if (key.OwnerId == subject) Add(subject);
                else if (key.Accounts.Contains(subject) || call.State.HasAccountGrant(key.OwnerId, subject)) Add(key.OwnerId, subject);
            }
            if ((string?)p["target_account_id"] is { } target)
            {
                if (target == subject) Add(subject);
                else if (call.State.HasAccountGrant(target, subject)) Add(target, subject);
            }
        }
        return new JsonObject { ["paths"] = paths };
    }

    private static JsonNode GetKeyStats(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var owned = call.State.Keys.Values.Where(k => k.OwnerId == call.Caller.Id).ToList();
            return new JsonObject
            {
                ["total_keys"] = owned.Count,
                ["active_keys"] = owned.Count(k => !k.Deleted && k.Active && k.Retired != true),
                ["retired_keys"] = owned.Count(k => !k.Deleted && k.Retired == true),
                ["deleted_keys"] = owned.Count(k => k.Deleted),
            };
        }
    }

    /// <summary>The sum of the keys' NLE values times their coefficients (1 when none are sent), modulo 2^64.</summary>
    private static JsonNode SumKeys(Call call, JsonObject p)
    {
        // Every id counts as sent, repeats included, each with the coefficient at its position.
        var ids = p["key_ids"]?.AsArray().Select(n => (string)n!).ToList() ?? [];
        var coefficients = p["coefficients"]?.AsArray().Select(c => ulong.Parse((string)c!)).ToList();
        if (ids.Count == 0 || coefficients != null && coefficients.Count != ids.Count)
            throw new CsaError(400, "key_ids and coefficients must align");
        ulong sum = 0;
        lock (call.State.Sync)
        {
            for (var i = 0; i < ids.Count; i++)
            {
                if (call.State.Keys.GetValueOrDefault(ids[i]) is not { Deleted: false } key || !key.CanRead(call.State, call.Caller))
                    throw new CsaError(404, $"key not found: {ids[i]}");
                sum = unchecked(sum + (coefficients?[i] ?? 1) * Nle.KeyValue(key.Material));
            }
        }
        return new JsonObject { ["sum"] = sum.ToString() };
    }

    /// <summary>The named keys, each of which the caller must manage.</summary>
    private static List<KeyRecord> Managed(Call call, JsonObject p)
        => Ids(p["key_ids"]).Select(id => call.State.Keys.GetValueOrDefault(id) is { } k && Manages(call, k.OwnerId)
            ? k : throw new CsaError(404, $"key not found: {id}")).ToList();

    /// <summary>An account manages its own keys; an org admin manages those of its org's accounts.</summary>
    private static bool Manages(Call call, string ownerId)
        => ownerId == call.Caller.Id || call.State.Accounts.GetValueOrDefault(ownerId) is { } owner
            && call.State.Orgs.GetValueOrDefault(owner.OrgId)?.AdminAccountId == call.Caller.Id;

    private static List<string> Ids(JsonNode? node) => node?.AsArray().Select(n => (string)n!).Distinct().ToList() ?? [];

    private static JsonNode Listing(IEnumerable<JsonNode> items)
    {
        var results = new JsonArray(items.ToArray());
        return new JsonObject { ["count"] = results.Count, ["results"] = results };
    }

    private static JsonNode Describe(KeyRecord k, bool withMaterial)
    {
        var o = new JsonObject
        {
            ["key_id"] = k.KeyId, ["owner_id"] = k.OwnerId, ["accounts"] = new JsonArray(k.Accounts.Select(a => (JsonNode)a).ToArray()),
            ["flags"] = new JsonObject { ["retired"] = k.Retired ?? false }, ["created_on"] = k.CreatedOn, ["starts_on"] = k.StartsOn,
            ["expires_on"] = k.ExpiresOn, ["max_uses"] = k.MaxUses, ["active"] = k.Active,
        };
        if (withMaterial)
        {
            o["key"] = k.Material;
            o["hash"] = k.Hash;
        }
        return o;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
