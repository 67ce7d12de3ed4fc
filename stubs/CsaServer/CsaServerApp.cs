// Stand-in for the CSA service: the web app, its seed org and admin account, and the switches tests use.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Utilities;

namespace CsaServer;

/// <summary>
/// The stand-in CSA server. It starts with one org and its admin account (from <c>--org</c>,
/// <c>--account</c>, <c>--password</c> or PRIRAVIK_SERVER_ORG, PRIRAVIK_SERVER_ACCOUNT,
/// PRIRAVIK_SERVER_PASSWORD) and keeps everything in memory.
/// </summary>
public sealed partial class CsaServerApp
{
    /// <summary>The region that serves the endpoint itself, as named in <c>x-csa-region</c>.</summary>
    public const string DefaultRegion = "home";

    private readonly WebApplication _app;
    private readonly Dictionary<string, Command> _commands = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(int Status, JsonNode? Body)>> _results = new();

    internal ServerState State { get; } = new();

    /// <summary>Signs the API tokens this server issues.</summary>
    internal byte[] TokenSecret { get; } = RandomNumberGenerator.GetBytes(32);

    /// <summary>When set, the next response poll is answered "response not found" at once, and the switch clears.</summary>
    public bool HoldResults { get; set; }

    /// <summary>Regions whose response polls time out (408).</summary>
    public HashSet<string> MutedRegions { get; } = new();

    /// <summary>The password reset mails this server would have sent.</summary>
    public List<(string Email, string Token)> PasswordResetOutbox { get; } = new();

    /// <summary>The base URL the server listens on.</summary>
    public string Endpoint => _app.Urls.First();

    private CsaServerApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        string Setting(string name) => config[name] ?? config["PRIRAVIK_SERVER_" + name.ToUpperInvariant()]
            ?? throw new ArgumentException($"--{name} or PRIRAVIK_SERVER_{name.ToUpperInvariant()} is required");
        string orgId = Setting("org"), name = Setting("account"), password = Setting("password");
        var hashes = new DefaultHashGenerator();
        var admin = new Account { Hash = hashes.GenerateAccountHash(orgId, name), OrgId = orgId, Name = name, PasswordHash = "" };
        admin.PasswordHash = hashes.GeneratePasswordHash(admin.Hash, password);
        State.Accounts[admin.Id] = admin;
        State.Orgs[orgId] = new Org { Id = orgId, Name = orgId, AdminAccountId = admin.Id };

        AuthCommands.Register(_commands);
        KeyCommands.Register(_commands);
        AdminCommands.Register(_commands);
        OrganizationCommands.Register(_commands);
        ReportingCommands.Register(_commands);

        _app = builder.Build();
        _app.MapPost("/{prefix}/{command}", (HttpContext context, string command) => ServeAsync(context, DefaultRegion, command));
        _app.MapPost("/regions/{region}/{prefix}/{command}", (HttpContext context, string region, string command) => ServeAsync(context, region, command));
    }

    public static CsaServerApp Create(string[] args) => new(args);

    /// <summary>Starts a server on 127.0.0.1 with a free port.</summary>
    public static async Task<CsaServerApp> StartAsync(string orgId, string account, string password)
    {
        var server = new CsaServerApp(["--urls", "http://127.0.0.1:0", "--org", orgId, "--account", account,
            "--password", password, "--Logging:LogLevel:Default", "Warning"]);
        await server._app.StartAsync().ConfigureAwait(false);
        return server;
    }

    public Task RunAsync() => _app.RunAsync();

    public async Task StopAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
