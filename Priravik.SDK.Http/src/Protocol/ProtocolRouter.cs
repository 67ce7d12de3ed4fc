using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using OtpNet;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Crypto.Encoding;
using Priravik.SDK.Crypto.PostQuantum;
using Priravik.SDK.Http.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Protects split-exchange payloads with the keys of the configured <see cref="ProtocolVersion"/>.
/// A version picks a secret source (none for R1, TOTP for T1 and T2, ML-KEM for Q1 and H1) and its
/// signers (RSA for R1, T1 and H1, ML-DSA for Q1 and H1). The secret keys AES-256-GCM per direction;
/// the signers sign the envelope. Every envelope binds the request id and carries a nonce, which the
/// response must echo.
/// </summary>
internal static class ProtocolRouter
{
    private const int TotpStepSeconds = 30;
    private const int TagBytes = 16;

    /// <summary>
    /// An exchange that fails before its response is read leaves its entry behind, so entries this
    /// old are dropped when the next request is sent.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    /// <summary>The nonce and TOTP step of each request awaiting its response, by request id.</summary>
    private static readonly ConcurrentDictionary<string, (string Nonce, long? Step, DateTime SentAt)> Pending = new();

    /// <summary>One version's keys by role (hex strings); a null role is one the version does not use.</summary>
    private sealed record Suite(
        string? RsaSigningKey, string? RsaVerifyingKey,
        string? DilithiumSigningKey, string? DilithiumVerifyingKey,
        string? EncapsulationKey, string? DecapsulationKey,
        (string Seed, string ClientId, string Salt)? Totp);

    public static Task<RequestPayload> EncryptRequestAsync<T>(ICy4SDK sdk, T payload, string requestId, CancellationToken ct = default)
    {
        var suite = Resolve(sdk);
        var nonce = HexEncoder.Encode(RandomNumberGenerator.GetBytes(12));
        long? step = suite.Totp is null ? null : DateTimeOffset.UtcNow.ToUnixTimeSeconds() / TotpStepSeconds;
        string? kemCiphertext = null;
        byte[]? secret = null;
        if (suite.EncapsulationKey != null)
        {
            (var ciphertext, secret) = MlKem.Encapsulate(HexEncoder.Decode(suite.EncapsulationKey));
            kemCiphertext = HexEncoder.Encode(ciphertext);
        }
        else if (step != null)
        {
            secret = TotpSecret(suite.Totp!.Value, step.Value);
        }

        var plaintext = Encoding.UTF8.GetBytes(PayloadBuilder.Serialize(payload));
        var data = HexEncoder.Encode(secret == null ? plaintext : Seal(secret, "request", requestId, nonce, plaintext));
        Remember(requestId, nonce, step);

        return Task.FromResult(new RequestPayload
        {
            RequestId = requestId,
            ActivationId = sdk.State.ActivationId,
            Data = data,
            Signature = Sign(suite, SignedMessage(requestId, nonce, step, kemCiphertext, data)),
            Nonce = nonce,
            KemCiphertext = kemCiphertext,
        });
    }

    public static Task<CsaResponse<T>> DecryptResponseAsync<T>(ICy4SDK sdk, CsaRawResponse raw, string requestId, CancellationToken ct = default)
    {
        var suite = Resolve(sdk);
        // The entry goes whatever the outcome: a response is read once.
        if (!Pending.TryRemove(requestId, out var sent) || raw.Nonce != sent.Nonce)
        {
            throw new NonceMismatchException($"Response nonce does not match the nonce of request {requestId}");
        }
        if (raw.Step != sent.Step)
        {
            throw new StepMismatchException($"Response step {raw.Step} does not match request step {sent.Step}");
        }

        var data = raw.Data ?? "";
        var message = SignedMessage(requestId, sent.Nonce, raw.Step, raw.KemCiphertext, data);
        if (!string.Equals(HexEncoder.Encode(SHA256.HashData(message)), raw.DataHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataHashMismatchException($"Response data hash does not match for request {requestId}");
        }
        if (!Verify(suite, message, raw.Signature))
        {
            throw new SignatureMismatchException($"Response signature does not verify for request {requestId}");
        }

        var secret = suite.DecapsulationKey != null
            ? MlKem.Decapsulate(HexEncoder.Decode(raw.KemCiphertext ?? ""), HexEncoder.Decode(suite.DecapsulationKey))
            : raw.Step is { } step ? TotpSecret(suite.Totp!.Value, step) : null;
        byte[] plaintext;
        try
        {
            plaintext = secret == null ? HexEncoder.Decode(data) : Open(secret, "response", requestId, sent.Nonce, HexEncoder.Decode(data));
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // A failed GCM tag means the data is not what the server sealed for this request.
            throw new DataHashMismatchException($"Response data fails its authentication tag for request {requestId}");
        }

        return Task.FromResult(new CsaResponse<T> { Data = PayloadBuilder.Deserialize<T>(Encoding.UTF8.GetString(plaintext))! });
    }

    private static Suite Resolve(ICy4SDK sdk)
    {
        var version = sdk.Config.ProtocolVersion ?? ProtocolVersion.T2;
        return (version, sdk.State.ProtocolKeys) switch
        {
            (ProtocolVersion.R1, R1ProtocolKeys k) => new Suite(k.ClientRsaSigningKey, k.ServerRsaVerifyingKey, null, null, null, null, null),
            (ProtocolVersion.T1, T1ProtocolKeys k) => new Suite(k.ClientRsaSigningKey, k.ServerRsaVerifyingKey, null, null, null, null, (k.TotpSeed, k.ClientId, k.Salt)),
            (ProtocolVersion.T2, T2ProtocolKeys k) => new Suite(null, null, null, null, null, null, (k.TotpSeed, k.ClientId, k.Salt)),
            (ProtocolVersion.Q1, Q1ProtocolKeys k) => new Suite(null, null, k.ClientDilithiumSigningKey, k.ServerDilithiumVerifyingKey, k.ServerEncapsulationKey, k.ClientDecapsulationKey, null),
            (ProtocolVersion.H1, H1ProtocolKeys k) => new Suite(k.ClientRsaSigningKey, k.ServerRsaVerifyingKey, k.ClientDilithiumSigningKey, k.ServerDilithiumVerifyingKey, k.ServerEncapsulationKey, k.ClientDecapsulationKey, null),
            (_, null) => throw new ProtocolException($"No protocol keys for protocol {version}; activate the client first"),
            (_, var keys) => throw new ProtocolException($"Protocol keys {keys.GetType().Name} do not match protocol {version}"),
        };
    }

    private static void Remember(string requestId, string nonce, long? step)
    {
        var now = DateTime.UtcNow;
        foreach (var entry in Pending)
        {
            if (now - entry.Value.SentAt > PendingLifetime) Pending.TryRemove(entry.Key, out _);
        }
        Pending[requestId] = (nonce, step, now);
    }

    /// <summary>What the signatures and the data hash cover, the same in both directions.</summary>
    private static byte[] SignedMessage(string requestId, string nonce, long? step, string? kemCiphertext, string data)
        => Encoding.UTF8.GetBytes($"{requestId}|{nonce}|{step}|{kemCiphertext}|{data}");

    /// <summary>Hex signatures of the version's signers, RSA first, joined by '.'; null when it has none.</summary>
    private static string? Sign(Suite suite, byte[] message)
    {
        var parts = new List<string>();
        if (suite.RsaSigningKey != null)
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(HexEncoder.Decode(suite.RsaSigningKey), out _);
            parts.Add(HexEncoder.Encode(rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        }
        if (suite.DilithiumSigningKey != null)
        {
            parts.Add(HexEncoder.Encode(Dilithium.Sign(message, HexEncoder.Decode(suite.DilithiumSigningKey))));
        }
        return parts.Count == 0 ? null : string.Join('.', parts);
    }

    private static bool Verify(Suite suite, byte[] message, string? signature)
    {
        var expected = (suite.RsaVerifyingKey != null ? 1 : 0) + (suite.DilithiumVerifyingKey != null ? 1 : 0);
        if (expected == 0) return true;
        var parts = signature?.Split('.') ?? [];
        if (parts.Length != expected) return false;
        try
        {
            if (suite.RsaVerifyingKey != null)
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(HexEncoder.Decode(suite.RsaVerifyingKey), out _);
                if (!rsa.VerifyData(message, HexEncoder.Decode(parts[0]), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return false;
            }
            return suite.DilithiumVerifyingKey == null
                || Dilithium.Verify(message, HexEncoder.Decode(parts[^1]), HexEncoder.Decode(suite.DilithiumVerifyingKey));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A signature that is not even well-formed hex or key material does not verify.
            return false;
        }
    }

    /// <summary>
    /// The secret of one TOTP step: HKDF-SHA256 over the seed, salted with the salt, with the client
    /// id, step and that step's TOTP code as info, so a key lives for one 30-second step.
    /// </summary>
    private static byte[] TotpSecret((string Seed, string ClientId, string Salt) totp, long step)
    {
        var seed = HexEncoder.Decode(totp.Seed);
        var code = new Totp(seed, TotpStepSeconds).ComputeTotp(DateTime.UnixEpoch.AddSeconds(step * TotpStepSeconds));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, 32, HexEncoder.Decode(totp.Salt),
            Encoding.UTF8.GetBytes($"{totp.ClientId}|{step}|{code}"));
    }

    /// <summary>Each direction gets its own key, so the request and the response may share the nonce.</summary>
    private static byte[] DirectionKey(byte[] secret, string direction, string requestId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, null, Encoding.UTF8.GetBytes($"{direction}|{requestId}"));

    private static byte[] Seal(byte[] secret, string direction, string requestId, string nonce, byte[] plaintext)
    {
        using var aes = new AesGcm(DirectionKey(secret, direction, requestId), TagBytes);
        var sealedData = new byte[plaintext.Length + TagBytes];
        aes.Encrypt(HexEncoder.Decode(nonce), plaintext, sealedData.AsSpan(0, plaintext.Length),
            sealedData.AsSpan(plaintext.Length), Encoding.UTF8.GetBytes(requestId));
        return sealedData;
    }

    private static byte[] Open(byte[] secret, string direction, string requestId, string nonce, byte[] sealedData)
    {
        using var aes = new AesGcm(DirectionKey(secret, direction, requestId), TagBytes);
        var plaintext = new byte[Math.Max(0, sealedData.Length - TagBytes)];
        aes.Decrypt(HexEncoder.Decode(nonce), sealedData.AsSpan(0, plaintext.Length),
            sealedData.AsSpan(plaintext.Length), plaintext, Encoding.UTF8.GetBytes(requestId));
        return plaintext;
    }
}
