// Stand-in for the CSA service: accounts, grants, new orgs, transfers and governance.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Utilities;

namespace CsaServer;

internal static class AdminCommands
{
    /// <summary>The account settings update_account writes when sent; a limit of 0 and an empty manageable-by clear theirs.</summary>
    private static readonly string[] Settable = ["govern", "rules", "pool_size", "manageable_by", "linked_account_ids", "max_get_keys", "max_create_keys"];

    public static void Register(Dictionary<string, Command> commands)
    {
        commands["add_account"] = AddAccount;
        commands["get_accounts"] = (call, p) => Locked(call, () => new JsonObject
        {
            ["accounts"] = new JsonArray(Ids(p["account_ids"]).Select(id => Detail(call.State, call.State.Managed(call, id))).ToArray()),
        });
        commands["get_account_tree"] = GetAccountTree;
        commands["get_shared_accounts"] = (call, p) => Locked(call, () =>
        {
            string? Id(string key) => (string?)p[key] is { } id ? call.State.Find(id)?.Id ?? id : null;
            var (grantor, grantee) = (Id("grantor_account_id"), Id("grantee_account_id"));
            return new JsonObject
            {
                ["accounts"] = new JsonArray(call.State.AccountGrants.Where(g => (grantor ?? g.Key.Grantor) == g.Key.Grantor && (grantee ?? g.Key.Grantee) == g.Key.Grantee)
                    .Select(g => Shared(g.Value, "grantor_account_id", g.Key.Grantor, "grantee_account_id", g.Key.Grantee)).ToArray()),
            };
        });
        commands["get_shared_orgs"] = (call, p) => Locked(call, () =>
        {
            var grantor = call.State.Managed(call, (string?)p["grantor_account_id"]).Id;
            return new JsonObject
            {
                ["orgs"] = new JsonArray(call.State.OrgGrants.Where(g => g.Key.Grantor == grantor)
                    .Select(g => Shared(g.Value, "grantor_account_id", grantor, "org_id", g.Key.OrgId)).ToArray()),
            };
        });
        commands["delete_account"] = (call, p) => Locked(call, () =>
        {
            var account = call.State.Managed(call, (string?)p["account_id"]);
            account.Deleted = true;
            return new JsonObject { ["account_id"] = account.Id, ["deleted"] = true };
        });
        commands["update_account"] = UpdateAccount;
        commands["account_grants"] = (call, p) => Grants(call, p, "access_accounts", id => call.State.Find(id) is { Deleted: false } a ? a.Id : null, call.State.AccountGrants);
        commands["org_grants"] = (call, p) => Grants(call, p, "access_orgs", id => call.State.Orgs.ContainsKey(id) ? id : null, call.State.OrgGrants);
        commands["add_org"] = AddOrg;
        commands["transfer_account"] = (call, p) => Locked(call, () =>
        {
            var account = call.State.Managed(call, (string?)p["account_id"]);
            var target = call.State.Managed(call, (string?)p["target_account_id"]);
            if (call.State.OwnerChain(target).Contains(account))
                throw new CsaError(400, "an account cannot be moved below itself");
            var previous = account.OwnerId;
            account.OwnerId = target.Id;
            return new JsonObject { ["account_id"] = account.Id, ["previous_owner_account_id"] = previous, ["owner_account_id"] = target.Id };
        });
        commands["govern"] = Govern;
    }

    private static JsonNode AddAccount(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var owner = (string?)p["owner_account_id"] is { } ownerId ? call.State.Managed(call, ownerId) : call.Caller;
            var hashes = new DefaultHashGenerator();
            foreach (var item in p["accounts"]!.AsArray())
            {
                // The new account logs in by the name given as its id, in its owner's org.
                var id = (string)item!["account_id"]!;
                var hash = hashes.GenerateAccountHash(owner.OrgId, id);
                if (call.State.Accounts.ContainsKey(id) || call.State.FindByHash(hash) != null)
                    throw new CsaError(409, $"account exists: {id}");
                var account = new Account { Id = id, Hash = hash, OrgId = owner.OrgId, Name = id, PasswordHash = (string)item["password"]!, OwnerId = owner.Id };
                Merge(account.Details["flags"]!.AsObject(), p["flags"]);
                Merge(account.Details, new JsonObject { ["govern"] = p["govern"]?.DeepClone(), ["rules"] = p["rules"]?.DeepClone(), ["pool_size"] = p["pool_size"]?.DeepClone() });
                call.State.Accounts[id] = account;
            }
        }
        return new JsonObject();
    }

    private static JsonNode GetAccountTree(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var root = call.State.Managed(call, (string?)p["root_account_id"]);
            var maxDepth = (int?)p["max_depth"] ?? int.MaxValue;
            IEnumerable<JsonNode> Below(Account owner, int depth) => depth > maxDepth ? [] : call.State.Accounts.Values
                .Where(a => a.OwnerId == owner.Id && !a.Deleted && a != owner)
                .SelectMany(a => Below(a, depth + 1).Prepend(new JsonObject { ["account_id"] = a.Id, ["owner_account_id"] = owner.Id, ["depth"] = depth }));
            var (page, next) = Page(Below(root, 1), p);
            return new JsonObject { ["accounts"] = page, ["next_page_token"] = next };
        }
    }

    private static JsonNode UpdateAccount(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var account = call.State.Managed(call, (string?)p["account_id"]);
            // A null owner makes the caller the owner, as the API describes; an account is never put below itself.
            var owner = (string?)p["owner_account_id"] is { } ownerId ? call.State.Managed(call, ownerId) : call.Caller;
            if (owner != account)
            {
                if (call.State.OwnerChain(owner).Contains(account))
                    throw new CsaError(400, "an account cannot be moved below itself");
                account.OwnerId = owner.Id;
            }
            Merge(account.Details["flags"]!.AsObject(), p["requested_grants"]);
            if ((string?)p["new_password"] is { } password)
                account.PasswordHash = password;
            foreach (var name in Settable.Where(n => p[n] != null))
                account.Details[name] = p[name]!.ToJsonString() == (name.StartsWith("max_") ? "0" : "\"\"") ? null : p[name]!.DeepClone();
            return new JsonObject();
        }
    }

    /// <summary>Grants (active) or revokes (inactive) the named grantees' access to the account's keys.</summary>
    private static JsonNode Grants(Call call, JsonObject p, string list, Func<string, string?> resolve, Dictionary<(string, string), Grant> grants)
    {
        lock (call.State.Sync)
        {
            var grantor = call.State.Managed(call, (string?)p["account_id"]).Id;
            var grant = new Grant((bool?)p["active"] ?? true, (long?)p["starts_on"], (long?)p["expires_on"]);
            foreach (var id in Ids(p[list]))
                grants[(grantor, resolve(id) ?? throw new CsaError(404, $"not found: {id}"))] = grant;
            return new JsonObject();
        }
    }

    /// <summary>A new org below the caller's, with an admin account named by its email that sets its password through a reset.</summary>
    private static JsonNode AddOrg(Call call, JsonObject p)
    {
        var email = (string?)p["admin_email"];
        if (string.IsNullOrEmpty((string?)p["org_name"]) || string.IsNullOrEmpty(email))
            throw new CsaError(400, "org_name and admin_email are required");
        lock (call.State.Sync)
        {
            var parent = call.State.AdminOrg(call, null);
            var org = new Org { Id = RandomNumberGenerator.GetHexString(64, true), Name = (string)p["org_name"]!, ParentId = parent.Id };
            var admin = new Account { Hash = new DefaultHashGenerator().GenerateEmailAccountHash(org.Id, email), OrgId = org.Id, Name = email, PasswordHash = "" };
            Merge(admin.Details["flags"]!.AsObject(), p["flags"]);
            admin.Details["flags"]!["org_admin"] = true;
            Merge(org.Settings, p);
            org.Settings.Remove("flags");
            org.Settings.Remove("org_name");
            org.AdminAccountId = admin.Id;
            call.State.Orgs[org.Id] = org;
            call.State.Accounts[admin.Id] = admin;
            return new JsonObject { ["org_id"] = org.Id, ["admin_account_id"] = admin.Id };
        }
    }

    /// <summary>A governed account's requests are refused with 429 until the duration ends (or, with none, until changed); level 0 lifts it.</summary>
    private static JsonNode Govern(Call call, JsonObject p)
    {
        lock (call.State.Sync)
        {
            var account = call.State.Managed(call, (string?)p["account_id"]);
            var level = (int?)p["governance_level"] ?? 0;
            var duration = (int?)p["duration_seconds"];
            account.Details["govern"] = level;
            account.GovernedUntil = level > 0 ? DateTimeOffset.UtcNow.AddSeconds(duration ?? int.MaxValue) : null;
            account.GovernanceMessage = (string?)p["reason"] is { Length: > 0 } reason ? reason : null;
            return new JsonObject
            {
                ["account_id"] = account.Id,
                ["governance_level"] = level,
                ["expires_on"] = level > 0 && duration != null ? account.GovernedUntil!.Value.ToUnixTimeSeconds() : null,
            };
        }
    }

    private static JsonObject Detail(ServerState state, Account a)
    {
        var detail = (JsonObject)a.Details.DeepClone();
        detail["account_id"] = a.Id;
        detail["org_id"] = a.OrgId;
        detail["owner_account_id"] = a.OwnerId;
        // The pool holds up to pool-size of the account's live keys.
        var pool = (int?)a.Details["pool_size"] ?? 0;
        detail["key_pool"] = new JsonObject { ["pool_size"] = pool, ["available"] = Math.Min(pool, state.Keys.Values.Count(k => k.OwnerId == a.Id && !k.Deleted && k.Active)) };
        return detail;
    }

    private static JsonObject Shared(Grant g, string grantorName, string grantor, string granteeName, string grantee) => new()
    {
        [grantorName] = grantor, [granteeName] = grantee, ["active"] = g.Active, ["starts_on"] = g.StartsOn, ["expires_on"] = g.ExpiresOn,
    };

    /// <summary>Copies the members that have a value.</summary>
    internal static void Merge(JsonObject target, JsonNode? source)
    {
        foreach (var (name, value) in source?.AsObject() ?? [])
            if (value != null)
                target[name] = value.DeepClone();
    }

    /// <summary>One page of items: the page token is the offset of the next page, null after the last.</summary>
    internal static (JsonArray Page, string? Next) Page(IEnumerable<JsonNode> items, JsonObject p)
    {
        var all = items.ToList();
        var from = int.TryParse((string?)p["page_token"], out var offset) ? offset : 0;
        var size = (int?)p["page_size"] is > 0 and int s ? s : 100;
        return (new JsonArray(all.Skip(from).Take(size).ToArray()), from + size < all.Count ? (from + size).ToString() : null);
    }

    internal static JsonNode Locked(Call call, Func<JsonNode> work)
    {
        lock (call.State.Sync)
            return work();
    }

    private static List<string> Ids(JsonNode? node) => node?.AsArray().Select(n => (string)n!).Distinct().ToList() ?? [];
}
