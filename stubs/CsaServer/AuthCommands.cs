// Stand-in for the CSA service: activation, API tokens and password reset.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Crypto.Encoding;
using Priravik.SDK.Crypto.PostQuantum;

namespace CsaServer;

internal static class AuthCommands
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    public static void Register(Dictionary<string, Command> commands)
    {
        commands["activate_client"] = ActivateClient;
        commands["get_api_token"] = (call, payload) =>
        {
            CheckPassword(call.Caller, (string?)payload["password"]);
            var flags = call.Caller.Details["flags"]!;
            if ((bool?)flags["login_allowed"] == false || (bool?)flags["active"] == false)
                throw new CsaError(403, "login is not allowed for this account");
            return new JsonObject { ["token"] = IssueToken(call.Server, call.Caller) };
        };
        commands["initiate_password_reset"] = InitiatePasswordReset;
        commands["confirm_password_reset"] = ConfirmPasswordReset;
    }

    /// <summary>
    /// Makes the key set of the requested protocol version, keeps the server's halves under the
    /// activation id (replacing any earlier set of the account), and sends the client's halves
    /// AES-GCM-encrypted under a secret encapsulated to the client's one-time ML-KEM key.
    /// </summary>
    private static JsonNode ActivateClient(Call call, JsonObject body)
    {
        CheckPassword(call.Caller, (string?)body["password"]);
        if (!Enum.TryParse<ProtocolVersion>((string?)body["protocol_version"], out var version) || !Enum.IsDefined(version))
            throw new CsaError(400, "unknown protocol_version");
        var activationId = (string?)body["activation_id"];
        if (string.IsNullOrEmpty(activationId))
            throw new CsaError(400, "activation_id is required");
        var (ciphertext, secret) = MlKem.Encapsulate(HexEncoder.Decode((string?)body["k_pu"] ?? ""));
        var (activation, bundle) = Activation.Create(activationId, call.Caller.Id, version);
        lock (call.State.Sync)
        {
            DropActivations(call.State, call.Caller);
            call.State.Activations[activationId] = activation;
            call.Caller.ProtocolVersion = version;
        }
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintext = Encoding.UTF8.GetBytes(bundle.ToJsonString());
        var sealedData = new byte[plaintext.Length + 16];
        using (var aes = new AesGcm(secret, 16))
            aes.Encrypt(nonce, plaintext, sealedData.AsSpan(0, plaintext.Length), sealedData.AsSpan(plaintext.Length), Encoding.UTF8.GetBytes("activate_client"));
        var inner = new JsonObject { ["ct"] = HexEncoder.Encode(ciphertext), ["nonce"] = HexEncoder.Encode(nonce), ["data"] = HexEncoder.Encode(sealedData) };
        return new JsonObject { ["data"] = inner.ToJsonString() };
    }

    /// <summary>Mails (here: files in the outbox) a reset token for an account whose name is the given email.</summary>
    private static JsonNode InitiatePasswordReset(Call call, JsonObject body)
    {
        var email = (string?)body["email_address"] ?? "";
        var account = call.Caller;
        if (!NamedByEmail(account, body))
            throw new CsaError(404, "no account with that email address");
        var token = HexEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        lock (call.State.Sync)
        {
            account.ResetToken = token;
            call.Server.PasswordResetOutbox.Add((email, token));
        }
        return new JsonObject();
    }

    /// <summary>Sets the new password hash and drops the account's activation, so the client activates again.</summary>
    private static JsonNode ConfirmPasswordReset(Call call, JsonObject body)
    {
        var passwordHash = (string?)body["password_hash"];
        lock (call.State.Sync)
        {
            if (call.Caller.ResetToken == null || call.Caller.ResetToken != (string?)body["token"] || string.IsNullOrEmpty(passwordHash))
                throw new CsaError(403, "invalid password reset token");
            call.Caller.PasswordHash = passwordHash;
            call.Caller.ResetToken = null;
            DropActivations(call.State, call.Caller);
        }
        return new JsonObject();
    }

    /// <summary>Whether the account is of the body's org and named by its email address.</summary>
    internal static bool NamedByEmail(Account account, JsonObject body)
        => account.OrgId == (string?)body["org_id"] && string.Equals(account.Name, ((string?)body["email_address"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static void CheckPassword(Account account, string? passwordHash)
    {
        if (passwordHash != account.PasswordHash)
            throw new CsaError(401, "wrong password");
    }

    private static void DropActivations(ServerState state, Account account)
    {
        foreach (var id in state.Activations.Where(a => a.Value.AccountId == account.Id).Select(a => a.Key).ToList())
            state.Activations.Remove(id);
    }

    /// <summary>An HS256 JWT with the claims the SDK reads: expiry, CSA version, identity and batch limits.</summary>
    internal static string IssueToken(CsaServerApp server, Account account)
    {
        var claims = new JsonObject
        {
            ["exp"] = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds(),
            ["csa_version"] = "3.6.0",
            ["account_id"] = account.Id,
            ["signing_authority_id"] = account.OrgId,
            ["signing_authority_url"] = server.Endpoint,
            ["max_get_keys"] = KeyCommands.MaxGetKeys,
            ["max_create_keys"] = KeyCommands.MaxCreateKeys,
            // Two tokens issued within one second still differ.
            ["jti"] = Guid.NewGuid().ToString(),
        };
        var unsigned = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return unsigned + "." + Base64Url.EncodeToString(HMACSHA256.HashData(server.TokenSecret, Encoding.UTF8.GetBytes(unsigned)));
    }

    /// <summary>The account of a valid, unexpired bearer token this server issued; 401 otherwise.</summary>
    internal static Account Authenticate(CsaServerApp server, string authorization)
    {
        var parts = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Trim().Split('.') : [];
        try
        {
            if (parts.Length == 3
                && CryptographicOperations.FixedTimeEquals(Base64Url.DecodeFromChars(parts[2]), HMACSHA256.HashData(server.TokenSecret, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])))
                && JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) is JsonObject claims
                && (long?)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                && server.State.Accounts.GetValueOrDefault((string?)claims["account_id"] ?? "") is { Deleted: false } account)
                return account;
        }
        catch (FormatException)
        {
        }
        throw new CsaError(401, "invalid or expired token");
    }
}
