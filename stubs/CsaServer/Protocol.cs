// Stand-in for the CSA service: the server side of the protected envelope (activation key sets, open and seal).
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Crypto.Encoding;
using Priravik.SDK.Crypto.PostQuantum;

namespace CsaServer;

/// <summary>
/// The server's halves of one activation's key set: its own private keys, the client's public keys,
/// and the TOTP material. Which are present follows the protocol version.
/// </summary>
internal sealed class Activation
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required ProtocolVersion Version { get; init; }
    public RSA? ServerRsa, ClientRsa;
    public byte[]? ServerKemPrivate, ClientKemPublic, ServerDsPrivate, ClientDsPublic, Seed, Salt;
    public string? ClientId;

    bool HasRsa => Version is ProtocolVersion.R1 or ProtocolVersion.T1 or ProtocolVersion.H1;
    bool HasKem => Version is ProtocolVersion.Q1 or ProtocolVersion.H1;
    bool HasTotp => Version is ProtocolVersion.T1 or ProtocolVersion.T2;

    /// <summary>Makes the key set of <paramref name="version"/> and the bundle of client halves to send.</summary>
    public static (Activation Activation, JsonObject Bundle) Create(string id, string accountId, ProtocolVersion version)
    {
        var a = new Activation { Id = id, AccountId = accountId, Version = version };
        var bundle = new JsonObject();
        if (a.HasRsa)
        {
            a.ServerRsa = RSA.Create(2048);
            using var client = RSA.Create(2048);
            a.ClientRsa = RSA.Create();
            a.ClientRsa.ImportSubjectPublicKeyInfo(client.ExportSubjectPublicKeyInfo(), out _);
            bundle["server_rsa_verifying_key"] = HexEncoder.Encode(a.ServerRsa.ExportSubjectPublicKeyInfo());
            bundle["client_rsa_signing_key"] = HexEncoder.Encode(client.ExportPkcs8PrivateKey());
        }
        if (a.HasKem)
        {
            var (serverPublic, serverPrivate) = MlKem.GenerateKeyPair();
            var (clientPublic, clientPrivate) = MlKem.GenerateKeyPair();
            var (serverDsPublic, serverDsPrivate) = Dilithium.GenerateKeyPair();
            var (clientDsPublic, clientDsPrivate) = Dilithium.GenerateKeyPair();
            (a.ServerKemPrivate, a.ClientKemPublic, a.ServerDsPrivate, a.ClientDsPublic) = (serverPrivate, clientPublic, serverDsPrivate, clientDsPublic);
            bundle["server_encapsulating_key"] = HexEncoder.Encode(serverPublic);
            bundle["client_decapsulating_key"] = HexEncoder.Encode(clientPrivate);
            bundle["server_dilithium_verifying_key"] = HexEncoder.Encode(serverDsPublic);
            bundle["client_dilithium_signing_key"] = HexEncoder.Encode(clientDsPrivate);
        }
        if (a.HasTotp)
        {
            (a.Seed, a.Salt, a.ClientId) = (RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16), Guid.NewGuid().ToString());
            bundle["totp_seed"] = HexEncoder.Encode(a.Seed);
            bundle["client_id"] = a.ClientId;
            bundle["salt"] = HexEncoder.Encode(a.Salt);
        }
        return (a, bundle);
    }

    /// <summary>
    /// Verifies and decrypts a request envelope. TOTP versions do not carry their step, so the
    /// current step and its two neighbours are tried; the one under which everything checks out is
    /// returned for the response to use.
    /// </summary>
    public (string Plaintext, long? Step) Open(JsonObject body)
    {
        string requestId = (string)body["request_id"]!, nonce = (string?)body["nonce"] ?? "", data = (string?)body["data"] ?? "";
        string? kem = (string?)body["kem_ciphertext"], signature = (string?)body["signature"];
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        foreach (var step in HasTotp ? new long?[] { now, now - 1, now + 1 } : [null])
        {
            try
            {
                var message = Message(requestId, nonce, step, kem, data);
                var parts = signature?.Split('.') ?? [];
                if (parts.Length != (HasRsa ? 1 : 0) + (HasKem ? 1 : 0)
                    || HasRsa && !ClientRsa!.VerifyData(message, HexEncoder.Decode(parts[0]), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
                    || HasKem && !Dilithium.Verify(message, HexEncoder.Decode(parts[^1]), ClientDsPublic!))
                    continue;
                var secret = HasKem ? MlKem.Decapsulate(HexEncoder.Decode(kem ?? ""), ServerKemPrivate!) : step is { } s ? TotpSecret(s) : null;
                var bytes = HexEncoder.Decode(data);
                return (Encoding.UTF8.GetString(secret == null ? bytes : Gcm(secret, "request", requestId, nonce, bytes, false)), step);
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
                // A step whose key does not open the data is simply not the client's step.
            }
        }
        throw new CsaError(400, "request envelope does not verify");
    }

    /// <summary>Encrypts and signs a result for the request it answers, echoing its nonce and step.</summary>
    public JsonObject Seal(string requestId, string nonce, long? step, string plaintext)
    {
        string? kem = null;
        byte[]? secret = null;
        if (HasKem)
        {
            var (ciphertext, shared) = MlKem.Encapsulate(ClientKemPublic!);
            (kem, secret) = (HexEncoder.Encode(ciphertext), shared);
        }
        else if (step is { } s) secret = TotpSecret(s);
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        var data = HexEncoder.Encode(secret == null ? bytes : Gcm(secret, "response", requestId, nonce, bytes, true));
        var message = Message(requestId, nonce, step, kem, data);
        var signatures = new List<string>();
        if (HasRsa) signatures.Add(HexEncoder.Encode(ServerRsa!.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        if (HasKem) signatures.Add(HexEncoder.Encode(Dilithium.Sign(message, ServerDsPrivate!)));
        var envelope = new JsonObject { ["data"] = data, ["data_hash"] = HexEncoder.Encode(SHA256.HashData(message)), ["nonce"] = nonce };
        if (signatures.Count > 0) envelope["signature"] = string.Join('.', signatures);
        if (kem != null) envelope["kem_ciphertext"] = kem;
        if (step != null) envelope["step"] = step;
        return envelope;
    }

    static byte[] Message(string requestId, string nonce, long? step, string? kem, string data)
        => Encoding.UTF8.GetBytes($"{requestId}|{nonce}|{step}|{kem}|{data}");

    /// <summary>RFC 6238 code of the step (HMAC-SHA1, 6 digits) feeding HKDF, as the client derives it.</summary>
    byte[] TotpSecret(long step)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var mac = HMACSHA1.HashData(Seed!, counter);
        var code = (BinaryPrimitives.ReadInt32BigEndian(mac.AsSpan(mac[^1] & 0xf)) & 0x7fffffff) % 1_000_000;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Seed!, 32, Salt!, Encoding.UTF8.GetBytes($"{ClientId}|{step}|{code:D6}"));
    }

    static byte[] Gcm(byte[] secret, string direction, string requestId, string nonce, byte[] input, bool encrypt)
    {
        using var aes = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, null, Encoding.UTF8.GetBytes($"{direction}|{requestId}")), 16);
        var aad = Encoding.UTF8.GetBytes(requestId);
        var output = new byte[encrypt ? input.Length + 16 : Math.Max(0, input.Length - 16)];
        if (encrypt) aes.Encrypt(HexEncoder.Decode(nonce), input, output.AsSpan(0, input.Length), output.AsSpan(input.Length), aad);
        else aes.Decrypt(HexEncoder.Decode(nonce), input.AsSpan(0, output.Length), input.AsSpan(output.Length), output, aad);
        return output;
    }
}
