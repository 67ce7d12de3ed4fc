// Stand-in for the CSA service: the in-memory state and the shapes every command works with.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Models;

namespace CsaServer;

/// <summary>One command of the split exchange: does the work and returns the result to send back.</summary>
internal delegate JsonNode? Command(Call call, JsonObject payload);

/// <summary>The context of one served request.</summary>
internal sealed record Call(CsaServerApp Server, ServerState State, Account Caller, string RequestId, string Command);

/// <summary>A refusal: the response leg answers <paramref name="Status"/> with <c>{"message": ...}</c>.</summary>
internal sealed class CsaError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Everything the server knows; commands take <see cref="Sync"/> while they touch it.</summary>
internal sealed partial class ServerState
{
    public readonly object Sync = new();
    public Dictionary<string, Org> Orgs { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, KeyRecord> Keys { get; } = new();
    public Dictionary<string, Activation> Activations { get; } = new();
    public List<LogEntry> Log { get; } = new();

    /// <summary>Whether the first account granted the second access to its keys; the admin commands set it.</summary>
    public Func<string, string, bool> HasAccountGrant = (_, _) => false;

    public Account? FindByHash(string? accountHash) => Accounts.Values.FirstOrDefault(a => a.Hash == accountHash && !a.Deleted);

    /// <summary>An account by id or by hash: the SDK names the caller's own account by its hash.</summary>
    public Account? Find(string idOrHash) => Accounts.GetValueOrDefault(idOrHash) ?? FindByHash(idOrHash);
}

internal sealed partial class Org
{
    public required string Id { get; init; }
    public string Name { get; set; } = "";
    public string? AdminAccountId { get; set; }
    public string? ParentId { get; set; }
}

internal sealed partial class Account
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Hash { get; set; }
    public required string OrgId { get; set; }
    public required string Name { get; set; }
    public required string PasswordHash { get; set; }
    public ProtocolVersion ProtocolVersion { get; set; } = ProtocolVersion.T2;
    public bool Deleted { get; set; }
    public DateTimeOffset? GovernedUntil { get; set; }
    public string? GovernanceMessage { get; set; }

    /// <summary>The token of a password reset under way, checked when it is confirmed.</summary>
    public string? ResetToken { get; set; }
}

/// <summary>A key and its attributes; dates are Unix seconds, as the SDK sends them.</summary>
internal sealed class KeyRecord
{
    public required string KeyId { get; init; }
    public required string Material { get; init; }
    public string Hash => Convert.ToHexStringLower(SHA256.HashData(Convert.FromHexString(Material)));
    public required string OwnerId { get; set; }
    public List<string> Accounts { get; set; } = new();
    public bool? Retired { get; set; }
    public long CreatedOn { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long? StartsOn { get; set; }
    public long? ExpiresOn { get; set; }
    public int? MaxUses { get; set; }
    public bool Active { get; set; } = true;
    public long? DeletedOn { get; set; }
    public bool Deleted => DeletedOn != null;

    /// <summary>The owner, the accounts listed on the key, and those the owner granted access may read it.</summary>
    public bool CanRead(ServerState s, Account a) => OwnerId == a.Id || Accounts.Contains(a.Id) || s.HasAccountGrant(OwnerId, a.Id);
}

/// <summary>One served request, for the request log, usage and billing.</summary>
internal sealed record LogEntry(string RequestId, string Command, string? AccountId, string? OrgId, DateTimeOffset At, int Status, int Qty);
