using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Core.Validation;
using Priravik.SDK.Http.Protocol;
using Priravik.SDK.Http.Services;

namespace Priravik.SDK;

/// <summary>
/// Priravik SDK service class.
/// </summary>
public class Cy4SDK : ICy4SDK, IAsyncDisposable
{
    /// <summary>
    /// Shared by the static hash helpers, which have no instance and so never see a custom hash
    /// generator supplied to the builder.
    /// </summary>
    private static readonly IHashGenerator DefaultHashGen = new DefaultHashGenerator();
    private bool _disposed;
    private readonly TokenRefreshPolicy? _autoRefresh;
    /// <summary>
    /// Single-permit gate so that only one token refresh runs at a time; both EnsureAuthorizedAsync
    /// and AuthorizeAsync take it.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    public SdkConfig Config { get; private set; }
    public SdkState State { get; } = new();
    public StorageService StorageService { get; }
    public IHashGenerator HashGenerator { get; }
    public IAuthService Auth { get; }
    public IKeyService Keys { get; }
    public ICryptoService Crypto { get; }
    public IAdminService Admin { get; }
    public IOrganizationService Organization { get; }
    public IReportingService Reporting { get; }
    public string? ControlKey { get; set; }
    public string? KeyCacheEncryptionKeyId { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
    public Schema? Schema { get; set; }

    /// <summary>
    /// Internal constructor used by Cy4SDKBuilder.
    /// </summary>
    internal Cy4SDK(
        SdkConfig config,
        SdkState state,
        SdkOptions? options,
        ICryptoService? cryptoService,
        IHashGenerator? hashGenerator,
        StorageService storageService,
        HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(storageService);
        ArgumentNullException.ThrowIfNull(httpClient);

        // This overwrites the State initializer, so the instance always holds the state resolved
        // by the builder.
        Config = config;
        State = state;
        StorageService = storageService;
        HashGenerator = hashGenerator ?? new DefaultHashGenerator();
        KeyCacheEncryptionKeyId = options?.KeyCacheEncryptionKeyId;
        // An explicit option wins over the PRIRAVIK_CONTROL_KEY environment variable, and an empty
        // option string still counts as set and hides the variable.
        ControlKey = options?.ControlKey ?? System.Environment.GetEnvironmentVariable("PRIRAVIK_CONTROL_KEY");
        DiversifyFn = options?.DiversifyFn;
        Schema = options?.Schema;
        _autoRefresh = options?.AutoRefresh;

        // A null or empty control key skips hex validation entirely; only a non-empty value must
        // pass the hex length check with the 200 argument.
        if (!string.IsNullOrEmpty(ControlKey))
            HexValidation.ValidateLength(ControlKey, 200, "controlKey");

        // The handler gets AuthorizeAsync rather than EnsureAuthorizedAsync, so requests only
        // refresh when auto-refresh is configured and otherwise fail on an expired token.
        var handler = new CsaSplitEndpointHandler(httpClient, this, AuthorizeAsync, ResolveAdaptiveTuner(options, config));

        // A single retry manager instance is passed to both Auth and Keys, so regional retry state
        // is shared between them.
        var regionalRetry = new RegionalRetryManager(this, options?.RegionalRetry);

        Auth = new AuthService(this, handler, regionalRetry);
        Keys = new KeyService(this, handler, options?.RegionalRetry, regionalRetry);
        // A supplied crypto service replaces the default entirely; the default is built with this
        // instance.
        Crypto = cryptoService ?? new CryptoService(this);
        Admin = new AdminService(this, handler);
        Organization = new OrganizationService(this, handler);
        Reporting = new ReportingService(this, handler);
    }

    /// <summary>
    /// Internal DI-compatible constructor.
    /// </summary>
    internal Cy4SDK(
        SdkConfig config,
        SdkState state,
        SdkOptions? options,
        ICryptoService? cryptoService,
        IHashGenerator? hashGenerator,
        StorageService storageService,
        IHttpClientFactory httpClientFactory)
        : this(config, state, options, cryptoService, hashGenerator, storageService, httpClientFactory.CreateClient())
    {
    }

    /// <summary>
    /// Create a new <see cref="Cy4SDKBuilder"/> for fluent configuration.
    /// </summary>
    public static Cy4SDKBuilder CreateBuilder() => new Cy4SDKBuilder();

    /// <summary>
    /// Convenience factory that creates the SDK from explicit credentials.
    /// </summary>
    /// <param name="env">The API endpoint base URL.</param>
    /// <param name="orgId">The organization identifier.</param>
    /// <param name="accountName">The account name or email identifier.</param>
    /// <param name="cleartextPassword">The cleartext password for hashing.</param>
    /// <param name="protocolVersion">The CSA protocol version to use. Defaults to <see cref="ProtocolVersion.T2"/>.</param>
    /// <param name="responseErrorMode">The response error mode. Defaults to <see cref="ResponseErrorMode.Disabled"/>.</param>
    /// <param name="storagePolicy">Optional storage policy. Defaults to file storage with autoSave=true, savePassword=true.</param>
    /// <param name="options">Optional SDK options (diversification, schema, auto-refresh, control key, key cache encryption key ID).</param>
    public static Cy4SDK FromCredentials(
        string env,
        string orgId,
        string accountName,
        string cleartextPassword,
        ProtocolVersion protocolVersion = ProtocolVersion.T2,
        ResponseErrorMode responseErrorMode = ResponseErrorMode.Disabled,
        StoragePolicy? storagePolicy = null,
        SdkOptions? options = null)
    {
        // Without a policy, file storage is used and the hashed password is written to disk; pass
        // a policy with SavePassword false to keep it out.
        var policy = storagePolicy ?? new StoragePolicy { AutoSave = true, SavePassword = true };
        var builder = CreateBuilder()
            .WithCredentials(env, orgId, accountName, cleartextPassword, protocolVersion, responseErrorMode);

        // With AutoSave false no storage is chosen here, so Build falls back to
        // StorageService.CreateDefault().
        if (policy.AutoSave)
            builder.WithFileStorage(savePassword: policy.SavePassword);

        // This policy is applied in Build on top of whatever storage was chosen, replacing the
        // policy from WithFileStorage.
        builder.WithStoragePolicy(policy);

        if (options != null)
            builder.WithSdkOptions(options);

        return builder.Build();
    }

    /// <summary>
    /// Convenience factory that creates the SDK from a config file.
    /// </summary>
    /// <param name="path">The path to the config file.</param>
    /// <param name="storagePolicy">Optional storage policy (autoSave, savePassword, storageKey).</param>
    /// <param name="options">Optional SDK options (diversification, schema, auto-refresh, control key, key cache encryption key ID).</param>
    public static Cy4SDK FromConfigFile(string? path = null, StoragePolicy? storagePolicy = null, SdkOptions? options = null)
    {
        var resolved = ConfigPathResolver.Resolve(path);

        // When no policy is given, the password keeps being saved only if the file already holds
        // one, so a file without a password is never given one.
        var policy = storagePolicy ?? new StoragePolicy
        {
            AutoSave = true,
            SavePassword = !string.IsNullOrEmpty(new FileStorage(resolved).GetItem("PRIRAVIK_password")),
        };

        // An empty SdkConfig satisfies Build's config requirement while leaving every field to
        // come from the stored file.
        var builder = CreateBuilder()
            .WithSdkConfig(new SdkConfig())
            .WithFileStorage(resolved, policy.AutoSave, policy.SavePassword)
            .WithStoragePolicy(policy);

        if (options != null)
            builder.WithSdkOptions(options);

        return builder.Build();
    }

    /// <summary>
    /// Generate an account hash by combining orgId and accountName.
    /// </summary>
    public static string GenerateAccountHash(string orgId, string accountName)
        => DefaultHashGen.GenerateAccountHash(orgId, accountName);

    /// <summary>
    /// Generate an account hash from orgId and email.
    /// </summary>
    public static string GenerateEmailAccountHash(string orgId, string email)
        => DefaultHashGen.GenerateEmailAccountHash(orgId, email);

    /// <summary>
    /// Generate a password hash from accountHash + password.
    /// </summary>
    public static string GeneratePasswordHash(string accountHash, string cleartextPassword)
        => DefaultHashGen.GeneratePasswordHash(accountHash, cleartextPassword);

    /// <summary>
    /// Check if the API token is valid, and automatically re-authorize if it is not.
    /// </summary>
    public async Task EnsureAuthorizedAsync(CancellationToken ct = default)
        => await EnsureAuthorizedAsync(false, ct).ConfigureAwait(false);

    /// <summary>
    /// Check if the API token is valid, and automatically re-authorize if needed.
    /// </summary>
    /// <remarks>
    /// This method acquires a token lock to prevent concurrent re-authorization requests.
    /// Only one thread will perform the re-authorization while others wait.
    /// </remarks>
    /// <param name="force">If true, always re-authorize regardless of token expiry.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task EnsureAuthorizedAsync(bool force, CancellationToken ct = default)
    {
        // Fast path that skips the lock while the token is still valid; force always takes the
        // lock and refreshes.
        if (!force && !JwtValidation.HasExpired(State.TokenExpiry))
            return;

        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double-check after acquiring lock - another thread may have already refreshed
            if (!force && !JwtValidation.HasExpired(State.TokenExpiry))
                return;

            await Auth.GetApiTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Proactive, expiry-driven authorization gate used by the endpoint handler.
    /// Refreshes only when the token approaches its refresh window; otherwise no network call.
    /// </summary>
    internal async Task AuthorizeAsync(CancellationToken ct = default)
    {
        // With auto-refresh off, only an already-expired token is checked and it throws; no
        // network call ever happens here.
        if (_autoRefresh is null)
        {
            // Off: never reauth here — an actually-expired token throws.
            if (JwtValidation.HasExpired(State.TokenExpiry))
                throw new TokenExpiredException("API token is missing or expired and automatic refresh is disabled. Call EnsureAuthorizedAsync to fetch one, or set SdkOptions.AutoRefresh.");
            return;
        }

        var margin = _autoRefresh.MarginSeconds;
        // The margin refreshes the token before it actually expires, so a request does not set off
        // with a token that expires in flight.
        if (!JwtValidation.HasExpired(State.TokenExpiry, margin))
            return;

        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Same double check as EnsureAuthorizedAsync, here using the refresh margin.
            if (!JwtValidation.HasExpired(State.TokenExpiry, margin))
                return;

            await Auth.GetApiTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Get the CSA version from the current JWT token.
    /// This is a local best-effort marker; API feature flags remain authoritative.
    /// </summary>
    public string? CsaVersion() => JwtValidation.CsaVersion(State.Token);

    /// <summary>
    /// Check whether the connected environment advertises/supports a CSA command as a best-effort marker.
    /// </summary>
    public bool Supports(string command) => CsaVersionGate.Supports(State.Token, command);

    /// <summary>
    /// Get the token info including expiry.
    /// </summary>
    public TokenInfo? GetTokenInfo()
    {
        if (State.TokenExpiry is not { } expiry)
            return null;

        return new TokenInfo(expiry);
    }

    /// <summary>
    /// Dispose the SDK and release resources.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // A second call leaves the semaphore alone, so disposing twice does not throw.
        if (!_disposed)
        {
            _disposed = true;
            _tokenLock.Dispose();
        }

        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Save the current SDK configuration to persistent storage.
    /// </summary>
    public void SaveConfig()
    {
        var storage = StorageService.Persistent;

        // Empty config values are skipped, so an earlier stored value for the same key is kept
        // rather than cleared.
        if (!string.IsNullOrEmpty(Config.OrgId))
            storage.SetItem("PRIRAVIK_org_id", Config.OrgId);

        if (!string.IsNullOrEmpty(Config.Account))
            storage.SetItem("PRIRAVIK_account", Config.Account);

        if (!string.IsNullOrEmpty(Config.ApiEndpoint))
            storage.SetItem("PRIRAVIK_env", Config.ApiEndpoint);

        // Null falls back to T2, matching the default that ParseProtocolVersion and Build use on
        // load.
        storage.SetItem("PRIRAVIK_protocol_version", (Config.ProtocolVersion ?? ProtocolVersion.T2).ToString());
        storage.SetItem("PRIRAVIK_response_error_mode", ToWireValue(Config.ResponseErrorMode ?? ResponseErrorMode.Disabled));

        // Respect the savePassword preference
        if (StorageService.Policy.SavePassword && !string.IsNullOrEmpty(Config.Password))
            storage.SetItem("PRIRAVIK_password", Config.Password);
        else
            storage.RemoveItem("PRIRAVIK_password");

        // Persist token and protocol keys so the user stays logged in across restarts
        if (!string.IsNullOrEmpty(State.Token))
            storage.SetItem("PRIRAVIK_token", State.Token);
        else
            storage.RemoveItem("PRIRAVIK_token");

        // Never removed when empty; in practice ResolveState always sets an id, either the stored
        // one or a new GUID.
        if (!string.IsNullOrEmpty(State.ActivationId))
            storage.SetItem("PRIRAVIK_activation_id", State.ActivationId);

        // With no protocol keys, every stored key is removed so stale keys from an earlier session
        // are not reloaded alongside a different token.
        if (State.ProtocolKeys != null)
            State.ProtocolKeys.PersistTo(storage);
        else
            RemoveAllProtocolKeys(storage);
    }

    /// <summary>
    /// Must stay the inverse of ParseResponseErrorMode in the builder; Disabled and any unknown
    /// mode become "" and load back as Disabled.
    /// </summary>
    private static string ToWireValue(ResponseErrorMode mode) => mode switch
    {
        ResponseErrorMode.Prod => "prod",
        ResponseErrorMode.Preprod => "preprod",
        ResponseErrorMode.CustStaging => "cust-staging",
        _ => "",
    };

    /// <summary>
    /// Keep this list in step with the keys read in Cy4SDKBuilder.ResolveState.
    /// </summary>
    private static void RemoveAllProtocolKeys(IStorageProvider storage)
    {
        storage.RemoveItem("PRIRAVIK_server_rsa_verifying_key");
        storage.RemoveItem("PRIRAVIK_client_rsa_signing_key");
        storage.RemoveItem("PRIRAVIK_server_dilithium_verifying_key");
        storage.RemoveItem("PRIRAVIK_client_dilithium_signing_key");
        storage.RemoveItem("PRIRAVIK_server_encapsulation_key");
        storage.RemoveItem("PRIRAVIK_client_decapsulation_key");
        storage.RemoveItem("PRIRAVIK_totp_seed");
        storage.RemoveItem("PRIRAVIK_client_id");
        storage.RemoveItem("PRIRAVIK_salt");
    }

    private static AdaptiveDelayTuner? ResolveAdaptiveTuner(SdkOptions? options, SdkConfig config)
    {
        var policy = options?.AdaptiveDelay;
        // Either an options policy or a truthy PRIRAVIK_ADAPTIVE_DELAY turns the tuner on; with
        // neither set, null means no adaptive delay.
        var envActivates = IsTruthy(System.Environment.GetEnvironmentVariable("PRIRAVIK_ADAPTIVE_DELAY"));
        if (policy is null && !envActivates)
            return null;

        // With the environment variable alone there is no policy, so the seed comes from the
        // detected environment's response delay and the step values are null.
        var seed = policy?.InitialMilliseconds ?? config.Environment?.ResponseEndpointDelayMilliseconds;
        return new AdaptiveDelayTuner(seed, policy?.StepMilliseconds, policy?.SettleStepMilliseconds);
    }

    private static bool IsTruthy(string? value)
        => value is not null && value.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";
}
