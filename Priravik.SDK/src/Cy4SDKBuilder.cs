using System;
using System.Net.Http;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK;

/// <summary>
/// Fluent builder for constructing a <see cref="Cy4SDK"/> instance.
/// </summary>
public class Cy4SDKBuilder
{
    private SdkConfig? _config;
    private SdkOptions? _options;
    /// <summary>
    /// Defaults to loading the saved session; WithCredentials turns it off so new credentials never
    /// reuse an old token or keys.
    /// </summary>
    private bool _loadStoredSdkState = true;
    private ICryptoService? _cryptoService;
    private IHashGenerator? _hashGenerator;
    private StorageService? _storageService;
    private StoragePolicy? _storagePolicy;
    private HttpClient? _httpClient;

    /// <summary>
    /// Configure SDK settings from an <see cref="SdkConfig"/> instance.
    /// Non-null fields from the provided config override the builder's internal config.
    /// </summary>
    public Cy4SDKBuilder WithSdkConfig(SdkConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Merge semantics: empty strings and null values in the argument never clear values
        // already set.
        _config ??= new SdkConfig();

        if (!string.IsNullOrEmpty(config.ApiEndpoint))
            _config.ApiEndpoint = config.ApiEndpoint;
        if (!string.IsNullOrEmpty(config.Account))
            _config.Account = config.Account;
        if (!string.IsNullOrEmpty(config.Password))
            _config.Password = config.Password;
        if (!string.IsNullOrEmpty(config.OrgId))
            _config.OrgId = config.OrgId;
        if (config.ProtocolVersion.HasValue)
            _config.ProtocolVersion = config.ProtocolVersion;
        if (config.ResponseErrorMode.HasValue)
            _config.ResponseErrorMode = config.ResponseErrorMode;

        return this;
    }

    /// <summary>
    /// Set SDK options including diversification, schema, auto-refresh, and control key behaviors.
    /// </summary>
    public Cy4SDKBuilder WithSdkOptions(SdkOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only non-null or non-empty fields overwrite, so calling this after WithControlKey and
        // similar keeps earlier choices unless they are replaced here.
        _options ??= new SdkOptions();

        if (!string.IsNullOrEmpty(options.ControlKey))
            _options.ControlKey = options.ControlKey;

        if (options.DiversifyFn != null)
            _options.DiversifyFn = options.DiversifyFn;

        if (options.Schema != null)
            _options.Schema = options.Schema;

        if (options.AutoRefresh != null)
            _options.AutoRefresh = options.AutoRefresh;

        if (options.RegionalRetry != null)
            _options.RegionalRetry = options.RegionalRetry;

        if (options.AdaptiveDelay != null)
            _options.AdaptiveDelay = options.AdaptiveDelay;

        if (!string.IsNullOrEmpty(options.KeyCacheEncryptionKeyId))
            _options.KeyCacheEncryptionKeyId = options.KeyCacheEncryptionKeyId;

        return this;
    }

    /// <summary>
    /// Opt in to adaptive response-delay discovery. Activated automatically by the
    /// <c>PRIRAVIK_ADAPTIVE_DELAY=1</c> environment variable; use this for an explicit opt-in.
    /// </summary>
    /// <param name="policy">Optional overrides for the adaptive delay.</param>
    public Cy4SDKBuilder WithAdaptiveDelay(AdaptiveDelayPolicy? policy = null)
    {
        _options ??= new SdkOptions();
        // A null policy still turns adaptive delay on, using AdaptiveDelayPolicy's defaults.
        _options.AdaptiveDelay = policy ?? new AdaptiveDelayPolicy();
        return this;
    }

    /// <summary>
    /// Opt in to proactive, expiry-driven token refresh.
    /// </summary>
    public Cy4SDKBuilder WithAutoRefresh(TokenRefreshPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        _options ??= new SdkOptions();
        _options.AutoRefresh = policy;
        return this;
    }

    /// <summary>
    /// Replace the default retry policy used for transient regional failover.
    /// </summary>
    public Cy4SDKBuilder WithRegionalRetry(RegionalRetryPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        _options ??= new SdkOptions();
        _options.RegionalRetry = policy;
        return this;
    }

    /// <summary>
    /// Configure the org-level control key.
    /// </summary>
    public Cy4SDKBuilder WithControlKey(string controlKey)
    {
        _options ??= new SdkOptions();
        _options.ControlKey = controlKey;
        return this;
    }

    /// <summary>
    /// Configure the diversification function used when encrypting/decrypting message keys.
    /// </summary>
    public Cy4SDKBuilder WithDiversifyFn(DiversifyFn diversifyFn)
    {
        _options ??= new SdkOptions();
        _options.DiversifyFn = diversifyFn;
        return this;
    }

    /// <summary>
    /// Configure the message schema used when building encrypted message payloads.
    /// </summary>
    public Cy4SDKBuilder WithSchema(Schema schema)
    {
        _options ??= new SdkOptions();
        _options.Schema = schema;
        return this;
    }

    /// <summary>
    /// Configure account credentials. The password is hashed with the account hash before it is sent.
    /// </summary>
    public Cy4SDKBuilder WithCredentials(
        string env,
        string orgId,
        string accountName,
        string cleartextPassword,
        ProtocolVersion protocolVersion = ProtocolVersion.T2,
        ResponseErrorMode responseErrorMode = ResponseErrorMode.Disabled)
    {
        // Uses WithHashGenerator only if it was called before this method; a generator set later
        // does not change hashes already stored here.
        var hashGenerator = _hashGenerator ?? new DefaultHashGenerator();
        var accountHash = hashGenerator.GenerateAccountHash(orgId, accountName);
        var passwordHash = hashGenerator.GeneratePasswordHash(accountHash, cleartextPassword);

        _config ??= new SdkConfig();
        _config.ApiEndpoint = env;
        _config.OrgId = orgId;
        // Account and Password hold hashes, never the cleartext inputs.
        _config.Account = accountHash;
        _config.Password = passwordHash;
        _config.ProtocolVersion = protocolVersion;
        _config.ResponseErrorMode = responseErrorMode;
        // Fresh credentials mean stored config, token and protocol keys are ignored; the
        // activation id is still read from storage.
        _loadStoredSdkState = false;
        return this;
    }

    /// <summary>
    /// Configure a custom crypto service implementation.
    /// </summary>
    public Cy4SDKBuilder WithCryptoService(ICryptoService cryptoService)
    {
        _cryptoService = cryptoService;
        return this;
    }

    /// <summary>
    /// Configure a custom hash generator implementation.
    /// </summary>
    public Cy4SDKBuilder WithHashGenerator(IHashGenerator hashGenerator)
    {
        _hashGenerator = hashGenerator;
        return this;
    }

    /// <summary>
    /// Configure separate persistent and session storage providers.
    /// </summary>
    public Cy4SDKBuilder WithStorage(IStorageProvider persistent, IStorageProvider session)
    {
        ArgumentNullException.ThrowIfNull(persistent);
        ArgumentNullException.ThrowIfNull(session);
        _storageService = new StorageService(persistent, session);
        return this;
    }

    /// <summary>
    /// Configure file-based persistent storage. Password is not saved unless savePassword is explicitly set to true.
    /// </summary>
    /// <param name="configPath">The path to the config file.</param>
    /// <param name="autoSave">Automatically persist state changes to disk.</param>
    /// <param name="savePassword">Save the hashed password to disk (default: false for security).</param>
    public Cy4SDKBuilder WithFileStorage(string? configPath = null, bool autoSave = true, bool savePassword = false)
    {
        var policy = new StoragePolicy
        {
            AutoSave = autoSave,
            SavePassword = savePassword,
        };
        // Calling any storage method replaces an earlier one; the last storage call wins.
        _storageService = StorageService.CreateWithFileStorage(configPath, policy);
        return this;
    }

    /// <summary>
    /// Configure in-memory storage only (no file persistence).
    /// </summary>
    public Cy4SDKBuilder WithMemoryStorage()
    {
        _storageService = StorageService.CreateDefault();
        return this;
    }

    /// <summary>
    /// Configure storage using an existing StorageService instance.
    /// </summary>
    public Cy4SDKBuilder WithStorage(StorageService storageService)
    {
        ArgumentNullException.ThrowIfNull(storageService);
        _storageService = storageService;
        return this;
    }

    /// <summary>
    /// Configure storage policy (autoSave and savePassword behavior).
    /// </summary>
    public Cy4SDKBuilder WithStoragePolicy(StoragePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        _storagePolicy = policy;
        return this;
    }

    /// <summary>
    /// Configure a custom HttpClient instance.
    /// </summary>
    public Cy4SDKBuilder WithHttpClient(HttpClient client)
    {
        _httpClient = client;
        return this;
    }

    /// <summary>
    /// Build and return a fully configured Cy4SDK instance.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when required configuration is missing.</exception>
    public Cy4SDK Build()
    {
        if (_config == null)
        {
            throw new InvalidOperationException("Configuration required. Call WithSdkConfig() or WithCredentials() first.");
        }

        var storage = _storageService ?? StorageService.CreateDefault();

        // Apply storage policy if explicitly set, otherwise keep defaults from Create*
        if (_storagePolicy != null)
        {
            // A new StorageService wraps the same providers so that only the policy changes and
            // the stored data is kept.
            storage = new StorageService(storage.Persistent, storage.Session, _storagePolicy);
        }

        // When loading, explicit builder values win over stored ones, field by field.
        var config = _loadStoredSdkState
            ? ResolveConfigFromStorage(_config, storage)
            : _config;
        // The stored-state path always sets Environment, while the credentials path sets it only
        // if it is not already set.
        if (!_loadStoredSdkState)
            config.Environment ??= EnvironmentDetector.Detect();
        // Written back into config so the SDK and the state share the same resolved version, T2 if
        // nothing else set one.
        var protocolVersion = config.ProtocolVersion ??= ProtocolVersion.T2;
        var state = ResolveState(storage, _loadStoredSdkState, protocolVersion);

        return new Cy4SDK(config, state, _options, _cryptoService, _hashGenerator, storage, _httpClient ?? new HttpClient());
    }

    private static SdkConfig ResolveConfigFromStorage(SdkConfig config, StorageService storage)
    {
        var persisted = storage.Persistent;
        return new SdkConfig
        {
            Environment = EnvironmentDetector.Detect(),
            OrgId = !string.IsNullOrEmpty(config.OrgId) ? config.OrgId : persisted.GetItem("PRIRAVIK_org_id"),
            Account = string.IsNullOrEmpty(config.Account) ? persisted.GetItem("PRIRAVIK_account") ?? string.Empty : config.Account,
            Password = string.IsNullOrEmpty(config.Password) ? persisted.GetItem("PRIRAVIK_password") ?? string.Empty : config.Password,
            ApiEndpoint = string.IsNullOrEmpty(config.ApiEndpoint) ? persisted.GetItem("PRIRAVIK_env") ?? string.Empty : config.ApiEndpoint,
            ProtocolVersion = config.ProtocolVersion ?? ParseProtocolVersion(persisted.GetItem("PRIRAVIK_protocol_version")) ?? ProtocolVersion.T2,
            ResponseErrorMode = config.ResponseErrorMode ?? ParseResponseErrorMode(persisted.GetItem("PRIRAVIK_response_error_mode")) ?? ResponseErrorMode.Disabled,
        };
    }

    private static SdkState ResolveState(StorageService storage, bool loadAuthState, ProtocolVersion protocolVersion)
    {
        var persisted = storage.Persistent;
        var state = new SdkState();

        if (loadAuthState)
        {
            var token = persisted.GetItem("PRIRAVIK_token");
            if (!string.IsNullOrEmpty(token))
                state.Token = token;

            // Stored keys are read under the resolved protocol version, so keys saved under a
            // different version are read against the wrong one.
            state.ProtocolKeys = ProtocolKeys.FromStorage(
                protocolVersion,
                persisted.GetItem("PRIRAVIK_server_rsa_verifying_key"),
                persisted.GetItem("PRIRAVIK_client_rsa_signing_key"),
                persisted.GetItem("PRIRAVIK_server_dilithium_verifying_key"),
                persisted.GetItem("PRIRAVIK_client_dilithium_signing_key"),
                persisted.GetItem("PRIRAVIK_server_encapsulation_key"),
                persisted.GetItem("PRIRAVIK_client_decapsulation_key"),
                persisted.GetItem("PRIRAVIK_totp_seed"),
                persisted.GetItem("PRIRAVIK_client_id"),
                persisted.GetItem("PRIRAVIK_salt")
            );
        }

        var activationId = persisted.GetItem("PRIRAVIK_activation_id");
        // A missing id gets a new GUID, which stays the same across restarts only once SaveConfig
        // writes it out.
        state.ActivationId = !string.IsNullOrEmpty(activationId) ? activationId : System.Guid.NewGuid().ToString();

        return state;
    }

    /// <summary>
    /// Accepts only the exact enum names that SaveConfig writes through ToString; anything else
    /// yields null and falls back to T2.
    /// </summary>
    private static ProtocolVersion? ParseProtocolVersion(string? value) => value switch
    {
        "R1" => ProtocolVersion.R1,
        "H1" => ProtocolVersion.H1,
        "T1" => ProtocolVersion.T1,
        "T2" => ProtocolVersion.T2,
        "Q1" => ProtocolVersion.Q1,
        _ => null,
    };

    private static ResponseErrorMode? ParseResponseErrorMode(string? value) => value switch
    {
        "" => ResponseErrorMode.Disabled,
        "prod" => ResponseErrorMode.Prod,
        "preprod" => ResponseErrorMode.Preprod,
        "cust-staging" => ResponseErrorMode.CustStaging,
        _ => null,
    };
}
