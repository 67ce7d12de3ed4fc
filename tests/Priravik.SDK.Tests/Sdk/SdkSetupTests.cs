/*
 * Exercises the SDK's setup paths: the fluent builder and FromCredentials, the three
 * dependency-injection registrations, saving and reloading configuration through file storage, the
 * static hash helpers, and the version gate that reads a version claim from a token. All tests
 * share a loopback endpoint and a 64-character org id. The Jwt helper builds tokens in which only
 * the claims segment matters.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Extensions;
using Priravik.SDK.Http.Protocol;

namespace Priravik.SDK.Tests.Sdk;

public class SdkSetupTests
{
    private const string Endpoint = "http://127.0.0.1:9";
    private static readonly string OrgId = new('a', 64);

    /// <summary>
    /// Builds a three-segment token around fixed first and last segments. The claims JSON is UTF-8
    /// encoded, then made base64url by trimming '=' padding and swapping '+' and '/' for '-' and
    /// '_', so token parsers can read the claims.
    /// </summary>
    private static string Jwt(string claims) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

    [Fact]
    public void BuilderAndFromCredentialsConfigureTheSdk()
    {
        // This is a 200-character hex string, which the builder accepts. The last assertion shows
        // that a non-hex key makes Build throw ValidationException.
        var controlKey = new string('0', 200);
        var policy = new RegionalRetryPolicy { Regions = ["eu-1"] };
        var sdk = Cy4SDK.CreateBuilder()
            .WithCredentials(Endpoint, OrgId, "alice", "pw", ProtocolVersion.Q1)
            .WithControlKey(controlKey)
            .WithDiversifyFn((key, _) => Task.FromResult(key))
            .WithSchema(new Schema())
            .WithAutoRefresh(new TokenRefreshPolicy { MarginSeconds = 5 })
            .WithRegionalRetry(policy)
            .WithAdaptiveDelay()
            .WithMemoryStorage()
            .WithHttpClient(new HttpClient())
            .Build();

        // The builder stores a hash of org id and user name as the account, and it matches
        // GenerateAccountHash for the same pair.
        Assert.Equal(Cy4SDK.GenerateAccountHash(OrgId, "alice"), sdk.Config.Account);
        Assert.Equal(ProtocolVersion.Q1, sdk.Config.ProtocolVersion);
        Assert.Equal(controlKey, sdk.ControlKey);
        Assert.NotNull(sdk.DiversifyFn);
        Assert.NotNull(sdk.Schema);
        Assert.False(string.IsNullOrEmpty(sdk.State.ActivationId));

        var fromCredentials = Cy4SDK.FromCredentials(Endpoint, OrgId, "alice", "pw",
            storagePolicy: new StoragePolicy { AutoSave = false },
            options: new SdkOptions { KeyCacheEncryptionKeyId = "cache-key" });
        Assert.Equal("cache-key", fromCredentials.KeyCacheEncryptionKeyId);
        // No protocol version is passed here, so FromCredentials ends up on T2, unlike the builder
        // call above that asked for Q1.
        Assert.Equal(ProtocolVersion.T2, fromCredentials.Config.ProtocolVersion);

        Assert.Throws<ValidationException>(() => Cy4SDK.CreateBuilder()
            .WithCredentials(Endpoint, OrgId, "alice", "pw").WithControlKey("not hex").Build());
    }

    [Fact]
    public void EachServiceCollectionExtensionResolvesTheSdk()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        void Configure(SdkConfig c) { c.ApiEndpoint = Endpoint; c.OrgId = OrgId; }

        // Each registration form must yield an SDK with the configured org id and a key store. The
        // file-backed form reuses the same path as the check below.
        foreach (var services in new[]
        {
            new ServiceCollection().AddCy4Sdk(Configure),
            new ServiceCollection().AddCy4Sdk(new SdkConfig { ApiEndpoint = Endpoint, OrgId = OrgId }),
            new ServiceCollection().AddCy4SdkWithFileStorage(Configure, path),
        })
        {
            var sdk = services.BuildServiceProvider().GetRequiredService<ICy4SDK>();
            Assert.Equal(OrgId, sdk.Config.OrgId);
            Assert.NotNull(sdk.Keys);
        }

        var fileBacked = new ServiceCollection().AddCy4SdkWithFileStorage(Configure, path).BuildServiceProvider().GetRequiredService<ICy4SDK>();
        fileBacked.SaveConfig();
        // A fresh FileStorage reads the file back, which shows that SaveConfig wrote the endpoint
        // under the PRIRAVIK_env key.
        Assert.Equal(Endpoint, new FileStorage(path).GetItem("PRIRAVIK_env"));
        File.Delete(path);
    }

    [Fact]
    public void SaveConfigThenFromConfigFileRestoresTheSession()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var keys = new T2ProtocolKeys("5eed", "client", "5a17");
        var token = Jwt("""{"exp":4102444800}""");
        var sdk = Cy4SDK.CreateBuilder()
            .WithCredentials(Endpoint, OrgId, "alice", "pw", ProtocolVersion.T2, ResponseErrorMode.Preprod)
            .WithFileStorage(path, savePassword: false)
            .Build();
        // Token and protocol keys are set directly on the state, so the round trip covers session
        // data and not just configuration.
        sdk.State.Token = token;
        sdk.State.ProtocolKeys = keys;
        sdk.SaveConfig();

        var restored = Cy4SDK.FromConfigFile(path);

        Assert.Equal(OrgId, restored.Config.OrgId);
        Assert.Equal(sdk.Config.Account, restored.Config.Account);
        Assert.Equal(Endpoint, restored.Config.ApiEndpoint);
        Assert.Equal(ProtocolVersion.T2, restored.Config.ProtocolVersion);
        Assert.Equal(ResponseErrorMode.Preprod, restored.Config.ResponseErrorMode);
        Assert.Equal(token, restored.State.Token);
        Assert.NotNull(restored.GetTokenInfo());
        Assert.Equal(sdk.State.ActivationId, restored.State.ActivationId);
        Assert.Equal(keys, restored.State.ProtocolKeys);
        // With savePassword false the password is not restored and comes back as an empty string.
        // The next part saves with savePassword true and expects the password back unchanged.
        Assert.Equal("", restored.Config.Password);

        var withPassword = Cy4SDK.CreateBuilder().WithCredentials(Endpoint, OrgId, "alice", "pw").WithFileStorage(path, savePassword: true).Build();
        withPassword.SaveConfig();
        Assert.Equal(withPassword.Config.Password, Cy4SDK.FromConfigFile(path).Config.Password);
        File.Delete(path);
    }

    [Fact]
    public void HashHelpersPassTheirValidators()
    {
        var account = Cy4SDK.GenerateAccountHash(OrgId, "alice");
        var email = Cy4SDK.GenerateEmailAccountHash(OrgId, "Alice@Example.com");

        Assert.True(HashGenerators.ValidateAccountHash(account));
        Assert.True(HashGenerators.ValidateAccountHash(email));
        // Email hashing ignores letter case, so two spellings that differ only in case give the
        // same hash.
        Assert.Equal(email, Cy4SDK.GenerateEmailAccountHash(OrgId, "alice@example.com"));
        Assert.True(HashGenerators.ValidatePasswordHash(Cy4SDK.GeneratePasswordHash(account, "pw")));
        // The password hash depends on the account hash, so the same password gives different
        // results for two accounts.
        Assert.NotEqual(Cy4SDK.GeneratePasswordHash(account, "pw"), Cy4SDK.GeneratePasswordHash(email, "pw"));
    }

    [Fact]
    public void VersionGateRefusesAnOlderCsa()
    {
        var old = Jwt("""{"csa_version":"3.5.0"}""");

        // A token reporting 3.5.0 is refused for GET_KEYS, and the exception carries the reported
        // version. Supports takes the endpoint name as a plain string and accepts 3.6.0.
        var error = Assert.Throws<CsaVersionException>(() => CsaVersionGate.Assert(old, CsaSplitEndpoints.GET_KEYS));
        Assert.Equal("3.5.0", error.Reported);
        Assert.False(CsaVersionGate.Supports(old, "get_keys"));
        Assert.True(CsaVersionGate.Supports(Jwt("""{"csa_version":"3.6.0"}"""), "get_keys"));
    }
}
