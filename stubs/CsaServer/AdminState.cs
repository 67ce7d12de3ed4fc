// Stand-in for the CSA service: what the admin, organization and reporting commands keep on accounts, orgs and the server.
using System.Text.Json.Nodes;

namespace CsaServer;

internal sealed partial class Account
{
    public string? OwnerId { get; set; }

    /// <summary>The account's settings by wire name (flags, govern, rules, pool size, links, limits), returned as stored.</summary>
    public JsonObject Details { get; } = new() { ["flags"] = new JsonObject() };
}

internal sealed partial class Org
{
    /// <summary>The org's settings by wire name, as add_org and update_organization set them.</summary>
    public JsonObject Settings { get; } = new();

    public JsonObject Scrub { get; } = new() { ["enabled"] = false, ["cycle_days"] = 30, ["interval_minutes"] = 60, ["spot_check_percent"] = 1.0, ["max_keys_per_run"] = 1000 };

    public JsonObject Siem { get; } = new() { ["enabled"] = false };
}

/// <summary>One grant of an account's keys; dates are Unix seconds, either side open when null.</summary>
internal sealed record Grant(bool Active, long? StartsOn, long? ExpiresOn)
{
    public bool Live(long now) => Active && (StartsOn ?? now) <= now && now < (ExpiresOn ?? long.MaxValue);
}

internal sealed partial class ServerState
{
    public Dictionary<(string Grantor, string Grantee), Grant> AccountGrants { get; } = new();
    public Dictionary<(string Grantor, string OrgId), Grant> OrgGrants { get; } = new();

    /// <summary>A grant to the account itself or to its org lets it read the grantor's keys.</summary>
    public ServerState() => HasAccountGrant = (grantor, grantee) =>
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return AccountGrants.GetValueOrDefault((grantor, grantee))?.Live(now) == true
            || Accounts.GetValueOrDefault(grantee) is { } a && OrgGrants.GetValueOrDefault((grantor, a.OrgId))?.Live(now) == true;
    };

    /// <summary>The account and its owners up to the top; bounded, so that no loop can hang a caller.</summary>
    public IEnumerable<Account> OwnerChain(Account? a)
    {
        for (var i = 0; a != null && i <= Accounts.Count; i++, a = Accounts.GetValueOrDefault(a.OwnerId ?? ""))
            yield return a;
    }

    public IEnumerable<Org> OrgChain(string? orgId)
    {
        for (var (i, o) = (0, Orgs.GetValueOrDefault(orgId ?? "")); o != null && i <= Orgs.Count; i++, o = Orgs.GetValueOrDefault(o.ParentId ?? ""))
            yield return o;
    }

    /// <summary>The admin of an org or of any org above it may act on it.</summary>
    public bool AdminOf(Account caller, string? orgId) => OrgChain(orgId).Any(o => o.AdminAccountId == caller.Id);

    /// <summary>An account is managed by itself, its owners, the account named manageable-by, and its org's admins.</summary>
    public bool Manages(Account caller, Account a)
        => OwnerChain(a).Any(o => o.Id == caller.Id || (string?)o.Details["manageable_by"] == caller.Id) || AdminOf(caller, a.OrgId);

    /// <summary>A live account by id or hash that the caller manages: 404 or 403 otherwise.</summary>
    public Account Managed(Call call, string? idOrHash)
    {
        var a = Find(idOrHash ?? "") is { Deleted: false } found ? found : throw new CsaError(404, $"account not found: {idOrHash}");
        return Manages(call.Caller, a) ? a : throw new CsaError(403, $"not allowed to manage account {a.Id}");
    }

    /// <summary>An org the caller administers: the caller's own when none is named.</summary>
    public Org AdminOrg(Call call, string? orgId)
    {
        var org = Orgs.GetValueOrDefault(orgId ?? call.Caller.OrgId) ?? throw new CsaError(404, $"org not found: {orgId}");
        return AdminOf(call.Caller, org.Id) ? org : throw new CsaError(403, $"not allowed to administer org {org.Id}");
    }

    /// <summary>The orgs below a root with their depth (1 = direct child), depth first.</summary>
    public IEnumerable<(Org Org, int Depth)> SubOrgs(string rootId, int depth = 1)
        => Orgs.Values.Where(o => o.ParentId == rootId).SelectMany(o => SubOrgs(o.Id, depth + 1).Prepend((o, depth)));
}
