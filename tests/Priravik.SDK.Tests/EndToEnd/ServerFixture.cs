using System.Security.Cryptography;
using CsaServer;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

/// <summary>
/// Starts one in-process stand-in CSA server per test class and builds SDK instances against it,
/// activated and authorized, as a caller would.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>The org the server starts with (64 lowercase hex, as org ids are).</summary>
    public string OrgId { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>The admin account the server starts with; an email so that password reset applies.</summary>
    public string Account => "admin@example.com";

    public string Password => "admin-password";

    /// <summary>A control key (200 hex characters) set on every SDK built here.</summary>
    public string ControlKey { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(100));

    public CsaServerApp Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await CsaServerApp.StartAsync(OrgId, Account, Password);

    public Task DisposeAsync() => Server.StopAsync();

    /// <summary>An activated and authorized SDK for the fixture's admin account.</summary>
    public Task<Cy4SDK> ConnectAsync(ProtocolVersion version = ProtocolVersion.T2, Action<Cy4SDKBuilder>? configure = null)
        => ConnectAsAsync(Account, Password, version, configure);

    /// <summary>An activated and authorized SDK for another account of the fixture's org.</summary>
    public async Task<Cy4SDK> ConnectAsAsync(string account, string password, ProtocolVersion version = ProtocolVersion.T2, Action<Cy4SDKBuilder>? configure = null)
    {
        var builder = Cy4SDK.CreateBuilder()
            .WithCredentials(Server.Endpoint, OrgId, account, password, version)
            .WithMemoryStorage()
            .WithControlKey(ControlKey);
        configure?.Invoke(builder);
        var sdk = builder.Build();
        await sdk.Auth.ActivateClientAsync();
        await sdk.EnsureAuthorizedAsync();
        return sdk;
    }
}
