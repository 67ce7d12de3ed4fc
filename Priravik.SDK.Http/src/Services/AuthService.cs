/*
 * Authenticates the SDK client against the server's split endpoints and keeps the SDK's shared
 * state and persistent storage in step with the results. Activation sends the configured account
 * and password hashes with a fresh ML-KEM public key, decapsulates the returned ciphertext,
 * AES-GCM-decrypts the protocol keys, stores them and clears any token. Token retrieval runs
 * single encrypted attempts through a regional retry executor, records the region the default
 * route answered from, and installs the winning token. Password reset is an initiate call for
 * email accounts, then a confirm call that drops the stored protocol keys. Every request sends a
 * full body, a smaller "bare" body of identifiers and a fresh request ID through the same handler.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Core.Validation;
using Priravik.SDK.Crypto.Encoding;
using Priravik.SDK.Crypto.PostQuantum;
using Priravik.SDK.Http.Models;
using Priravik.SDK.Http.Protocol;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Priravik.SDK.Http.Services;

/// <summary>
/// Authentication and authorization service.
/// Handles client activation, token management, and password reset flows.
/// </summary>
internal class AuthService : IAuthService
{
    /// <summary>
    /// Source of config, mutable state and storage; read and written by every method here.
    /// </summary>
    private readonly ICy4SDK _sdk;
    /// <summary>
    /// Sends every request, always given the full body, the bare body and the request ID.
    /// </summary>
    private readonly ICsaSplitEndpointHandler _handler;

    /// <summary>
    /// Regional retry manager. Always present after construction — a default
    /// instance is created when none is supplied.
    /// </summary>
    private readonly RegionalRetryManager _regionalRetry;

    /// <summary>
    /// Executor configured from the regional retry policy.
    /// </summary>
    private readonly RegionalRetryExecutor _regionalRetryExecutor;

    /// <summary>
    /// The executor is built once from the manager's policy; when no manager is passed, one is
    /// built from the same SDK.
    /// </summary>
    public AuthService(ICy4SDK sdk, ICsaSplitEndpointHandler handler, RegionalRetryManager? regionalRetry = null)
    {
        _sdk = sdk;
        _handler = handler;
        _regionalRetry = regionalRetry ?? new RegionalRetryManager(sdk);
        _regionalRetryExecutor = new RegionalRetryExecutor(_regionalRetry.Policy);
    }

    public async Task<ActivateClientResponse> ActivateClientAsync(CancellationToken ct = default)
    {
        // Both hash checks run before any state changes, so a rejected hash leaves the activation
        // ID and stored keys untouched.
        if (!HashGenerators.ValidateAccountHash(_sdk.Config.Account))
        {
            throw new ValidationException(
                $"Invalid account hash format for account: {_sdk.Config.Account}");
        }

        if (!HashGenerators.ValidatePasswordHash(_sdk.Config.Password))
        {
            throw new ValidationException(
                $"Invalid password hash format for account: {_sdk.Config.Account}");
        }

        // If a prior protocol-key set exists, rotate the activation ID; a failed
        // reactivation request restores the previous ID.
        var (isReactivation, previousActivationId) = MintActivationIdIfReactivation();

        // A new key pair is made on each call; the private key stays in memory and is used only to
        // decapsulate the server's ciphertext.
        var (clientPublicKey, clientPrivateKey) = MlKem.GenerateKeyPair();
        var requestId = Guid.NewGuid().ToString();

        // Falls back to "T2" when no version is configured, the same default UpdateConfig uses
        // when building the keys.
        var protocolVersion = _sdk.Config.ProtocolVersion?.ToString() ?? "T2";
        // On reactivation this already carries the newly minted activation ID.
        var requestBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["protocol_version"] = protocolVersion,
            ["account"] = _sdk.Config.Account,
            ["password"] = _sdk.Config.Password,
            ["k_pu"] = HexEncoder.Encode(clientPublicKey),
        };

        var bareBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["account"] = _sdk.Config.Account,
        };

        try
        {
            var rawResponse = await _handler.ExecuteRawAsync<JsonObject, JsonObject>(
                CsaSplitEndpoints.ACTIVATE_CLIENT,
                requestBody,
                bareBody,
                requestId,
                ct);

            // The response has two layers: an outer wrapper whose Data is a JSON string, and an
            // inner object holding the hex ciphertext, nonce and encrypted data.
            var activateClientResponseWrapper = PayloadBuilder.Deserialize<CsaRawResponse>(rawResponse);
            if (activateClientResponseWrapper == null || string.IsNullOrEmpty(activateClientResponseWrapper.Data))
            {
                throw new ValidationException("Activate client failed - no data in response");
            }

            var csaResponse = PayloadBuilder.Deserialize<ActivateClientInnerResponse>(
                activateClientResponseWrapper.Data);
            if (csaResponse == null || string.IsNullOrEmpty(csaResponse.Ct))
            {
                throw new ValidationException("Activate client failed - invalid inner response");
            }

            // The decapsulated shared secret is used directly as the AES-GCM key.
            var decapsulatedSecret = MlKem.Decapsulate(
                HexEncoder.Decode(csaResponse.Ct),
                clientPrivateKey);

            var nonce = HexEncoder.Decode(csaResponse.Nonce);
            var encrypted = HexEncoder.Decode(csaResponse.Data);
            // AAD is the literal ACTIVATE_CLIENT domain separator.
            var aad = Encoding.UTF8.GetBytes("activate_client");

            // AES-GCM throws if the tag, key, nonce or AAD do not match; the catch below then
            // restores the previous activation ID.
            var decrypted = DecryptAesGcm(encrypted, decapsulatedSecret, nonce, aad);
            var json = Encoding.UTF8.GetString(decrypted);

            var keys = PayloadBuilder.Deserialize<ActivateClientResponseKeys>(json);
            if (keys == null)
            {
                throw new ValidationException("Activate client failed - invalid response");
            }

            // The hex fields from the inner response are kept alongside the decrypted key
            // material.
            var response = new ActivateClientResponse
            {
                Ct = csaResponse.Ct,
                Nonce = csaResponse.Nonce,
                Data = csaResponse.Data,
                ServerRsaVerifyingKey = keys.ServerRsaVerifyingKey,
                ClientRsaSigningKey = keys.ClientRsaSigningKey,
                ServerDilithiumVerifyingKey = keys.ServerDilithiumVerifyingKey,
                ClientDilithiumSigningKey = keys.ClientDilithiumSigningKey,
                ServerEncapsulatingKey = keys.ServerEncapsulatingKey,
                ClientDecapsulatingKey = keys.ClientDecapsulatingKey,
                TotpSeed = keys.TotpSeed,
                ClientId = keys.ClientId,
                Salt = keys.Salt
            };

            // Keys are stored before the token is cleared; afterward State.Token is empty until
            // GetApiTokenAsync is called again.
            UpdateConfig(response);
            await ResetTokenAsync().ConfigureAwait(false);
            return response;
        }
        catch
        {
            // Only a reactivation changed the ID, so only then is it rolled back; the bare throw
            // keeps the original exception and stack.
            if (isReactivation)
            {
                _sdk.State.ActivationId = previousActivationId;
                if (_sdk.StorageService.Policy.AutoSave)
                {
                    // The stored ID is rewritten only under AutoSave, matching when
                    // MintActivationIdIfReactivation changed it.
                    _sdk.StorageService.Persistent.SetItem("PRIRAVIK_activation_id", previousActivationId);
                }
            }
            throw;
        }
    }

    public async Task GetApiTokenAsync(CancellationToken ct = default)
    {
        // Sync to the shared token state before planning the attempts.
        await _regionalRetry.SyncToCurrentTokenAsync().ConfigureAwait(false);
        // Captured once after the sync and passed with every region record made by the attempts
        // below.
        var tokenGeneration = _regionalRetry.Generation;
        // The executor gets the region probe, a single-attempt delegate and the retry predicate,
        // and returns the value with the region that produced it.
        var execution = await _regionalRetryExecutor.ExecuteAsync(
            null,
            () => _regionalRetry.ProbeRetryRegions(),
            async (route, attemptCt) =>
            {
                try
                {
                    var response = await GetApiTokenAttemptAsync(route.Region, route.Timeout, attemptCt).ConfigureAwait(false);
                    // A route with no region is the default endpoint; only it records the region
                    // the server reported, on success and on CSA or transport failure. Regional
                    // routes record nothing.
                    if (route.Region == null)
                    {
                        await _regionalRetry.RecordDefaultRegionAsync(response.CsaRegion, tokenGeneration).ConfigureAwait(false);
                    }
                    return response;
                }
                catch (CsaException ex) when (route.Region == null)
                {
                    await _regionalRetry.RecordDefaultRegionAsync(ex.CsaRegion, tokenGeneration).ConfigureAwait(false);
                    throw;
                }
                catch (TransportException ex) when (route.Region == null)
                {
                    await _regionalRetry.RecordDefaultRegionAsync(ex.CsaRegion, tokenGeneration).ConfigureAwait(false);
                    throw;
                }
            },
            error => IsRegionalRetryable(error, ct),
            ct).ConfigureAwait(false);

        // The attempt already rejects an empty token, so this guards only a null value.
        var tokenValue = execution.Value.Token ?? throw new ValidationException("Invalid token response");
        _sdk.State.Token = tokenValue;
        // The in-memory token is set first, then the retry manager gets it with the winning
        // region, then config is saved under AutoSave.
        await _regionalRetry.ReplaceTokenAsync(tokenValue, execution.WinningRegion).ConfigureAwait(false);
        if (_sdk.StorageService.Policy.AutoSave)
        {
            _sdk.SaveConfig();
        }
    }

    /// <summary>
    /// One TOKEN attempt: encrypt (fresh envelope), send with optional per-attempt timeout,
    /// and parse. Throws on any failure so the executor's policy gates the retry decision.
    /// </summary>
    protected virtual async Task<(string Token, string? CsaRegion)> GetApiTokenAttemptAsync(string? region, TimeSpan? timeout, CancellationToken ct)
    {
        // A new request ID per attempt gives each retry its own encryption envelope, and the same
        // ID is needed to decrypt the reply.
        var requestId = Guid.NewGuid().ToString();
        var tokenRequest = new JsonObject
        {
            ["password"] = _sdk.Config.Password
        };

        // Only the password is encrypted; the identifiers travel in the clear around it.
        var encrypted = await ProtocolRouter.EncryptRequestAsync(
            _sdk,
            tokenRequest,
            requestId,
            ct);

        var requestBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["account"] = _sdk.Config.Account,
            ["protocol_version"] = _sdk.Config.ProtocolVersion?.ToString() ?? "T2",
            ["data"] = encrypted.Data,
            ["signature"] = encrypted.Signature,
            ["nonce"] = encrypted.Nonce,
        };

        // Added only when the router produced a KEM ciphertext for this envelope.
        if (!string.IsNullOrEmpty(encrypted.KemCiphertext))
        {
            requestBody["kem_ciphertext"] = encrypted.KemCiphertext;
        }

        var bareBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["account"] = _sdk.Config.Account,
        };

        // Three routes: the default endpoint without a timeout, the default endpoint with the
        // attempt timeout, or a regional URL with the attempt timeout or else the executor's
        // default regional timeout.
        var responseJson = region == null
            ? (timeout == null ? await _handler.ExecuteRawAsync<JsonObject, JsonObject>(
                CsaSplitEndpoints.TOKEN,
                requestBody,
                bareBody,
                requestId,
                ct).ConfigureAwait(false) : await _handler.ExecuteRawAsync<JsonObject, JsonObject>(
                CsaSplitEndpoints.TOKEN,
                requestBody,
                bareBody,
                requestId,
                timeout.Value,
                ct).ConfigureAwait(false))
            : await _handler.ExecuteRawRegionalAsync<JsonObject, JsonObject>(
                CsaSplitEndpoints.TOKEN,
                requestBody,
                bareBody,
                requestId,
                UrlBuilder.GetRegionalApiEndpoint(_sdk.Config.ApiEndpoint, region),
                timeout ?? RegionalRetryExecutor.DefaultRegionalTimeout,
                ct).ConfigureAwait(false);

        var response = PayloadBuilder.Deserialize<CsaRawResponse>(responseJson);
        if (response == null || string.IsNullOrEmpty(response.Data))
        {
            throw new ValidationException("Token request failed - no data in response");
        }

        // Decryption is keyed to the same request ID used to encrypt.
        var decryptedResponse = await ProtocolRouter.DecryptResponseAsync<TokenResponseData>(
            _sdk,
            response,
            requestId,
            ct);

        if (decryptedResponse.Data == null || string.IsNullOrEmpty(decryptedResponse.Data.Token))
        {
            throw new ValidationException("Invalid token response");
        }

        // The region comes from the response, not the route, and may be null.
        return (decryptedResponse.Data.Token, responseJson.CsaRegion);
    }

    /// <summary>
    /// Checked in order: CSA status 408 retries, other CSA statuses such as 500 do not; transport
    /// and HTTP errors always retry. A cancellation retries only while the caller's token is not
    /// cancelled, so a per-attempt timeout moves on but caller cancellation stops the loop.
    /// </summary>
    private static bool IsRegionalRetryable(Exception error, CancellationToken ct)
    {
        return error switch
        {
            // Only CSA timeouts are retried.
            CsaException ex => ex.StatusCode == 408,
            TransportException or HttpRequestException => true,
            OperationCanceledException => !ct.IsCancellationRequested,
            _ => false
        };
    }

    public async Task ConfirmPasswordResetAsync(
        ConfirmPasswordResetParams parameters,
        CancellationToken ct = default)
    {
        // The new password hash and reset token are checked locally before any request.
        if (!HashGenerators.ValidatePasswordHash(parameters.PasswordHash))
        {
            throw new ValidationException(
                $"Invalid password hash format for account: {parameters.Account}");
        }

        if (!HashGenerators.ValidatePasswordResetToken(parameters.Token))
        {
            throw new ValidationException("Invalid password reset token format");
        }

        var requestId = Guid.NewGuid().ToString();
        var requestBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["account"] = parameters.Account,
            ["password_hash"] = parameters.PasswordHash,
            ["token"] = parameters.Token,
        };

        var bareBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
        };

        // The reply is not read; a failure throws here, before any state or storage is cleared.
        await _handler.ExecuteRawAsync<JsonObject, JsonObject>(
            CsaSplitEndpoints.CONFIRM_PASSWORD_RESET,
            requestBody,
            bareBody,
            requestId,
            ct);

        // With no protocol keys, the next ActivateClientAsync is a first activation, not a
        // reactivation, so it keeps the current activation ID.
        _sdk.State.ProtocolKeys = null;
        if (_sdk.StorageService.Policy.AutoSave)
        {
            // Removes the nine stored key items written from activation; the token and activation
            // ID stay in storage.
            var storage = _sdk.StorageService.Persistent;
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
    }

    public async Task InitiatePasswordResetAsync(
        InitiatePasswordResetParams parameters,
        CancellationToken ct = default)
    {
        // Reject non-email accounts before any request leaves the device.
        if (!HashGenerators.EmailRegex().IsMatch(parameters.EmailAddress ?? string.Empty))
        {
            throw new ValidationException(
                "Password reset by email is only available for accounts whose account name is an " +
                "email address. For other account types, rotate the password via the Update Account API.");
        }

        // A non-empty parameter wins; an empty or null one falls back to the configured org, e.g.
        // OrgId "" with config "abc" sends "abc".
        var orgId = string.IsNullOrEmpty(parameters.OrgId)
            ? _sdk.Config.OrgId ?? string.Empty
            : parameters.OrgId;
        if (string.IsNullOrEmpty(orgId))
        {
            throw new ValidationException(
                "org_id not provided and not present in configured account");
        }

        // Format is checked only after presence, so a missing org gets the clearer message above.
        if (!HashGenerators.ValidateOrgIdentifier(orgId))
        {
            throw new ValidationException(
                $"Invalid org hash format for account: {orgId}");
        }

        var requestId = Guid.NewGuid().ToString();
        // Sends the account ID and email from the parameters, not the configured account.
        var requestBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
            ["account_id"] = parameters.AccountId,
            ["org_id"] = orgId,
            ["email_address"] = parameters.EmailAddress,
        };

        var bareBody = new JsonObject
        {
            ["request_id"] = requestId,
            ["activation_id"] = _sdk.State.ActivationId,
        };

        // No reply is read and no local state changes; the reset completes via
        // ConfirmPasswordResetAsync with the emailed token.
        await _handler.ExecuteRawAsync<JsonObject, JsonObject>(
            CsaSplitEndpoints.INITIATE_PASSWORD_RESET,
            requestBody,
            bareBody,
            requestId,
            ct);
    }

    /// <summary>
    /// Replaces the in-memory protocol keys built from the decrypted activation keys, then saves
    /// the whole config under AutoSave.
    /// </summary>
    private void UpdateConfig(ActivateClientResponseKeys keys)
    {
        // Without a configured protocol version the keys are built for T2, the version the
        // activation request itself defaults to.
        _sdk.State.ProtocolKeys = ProtocolKeys.FromActivationKeys(keys, _sdk.Config.ProtocolVersion ?? ProtocolVersion.T2);

        if (_sdk.StorageService.Policy.AutoSave)
        {
            _sdk.SaveConfig();
        }
    }

    private async Task ResetTokenAsync()
    {
        // The in-memory token is set to an empty string, not null, which clears its expiry too.
        _sdk.State.Token = "";
        // The retry manager's shared token state is cleared along with the in-memory one.
        await _regionalRetry.ClearTokenAsync().ConfigureAwait(false);
        if (_sdk.StorageService.Policy.AutoSave)
        {
            // The stored token is removed only under AutoSave, like the other storage writes here.
            _sdk.StorageService.Persistent.RemoveItem("PRIRAVIK_token");
        }
    }

    /// <summary>
    /// Mints a fresh activation ID for a <i>reactivation</i> (existing protocol-key set found).
    /// Returns whether a reactivation is under way and the previous activation ID.
    /// </summary>
    private (bool IsReactivation, string PreviousActivationId) MintActivationIdIfReactivation()
    {
        // An existing protocol-key set is the only sign of reactivation; the previous ID is read
        // before any change so it can be restored.
        var isReactivation = _sdk.State.ProtocolKeys != null;
        var previous = _sdk.State.ActivationId;
        if (isReactivation)
        {
            var fresh = Guid.NewGuid().ToString();
            _sdk.State.ActivationId = fresh;
            if (_sdk.StorageService.Policy.AutoSave)
            {
                // The old stored ID is removed before the new one is set, keeping storage in step
                // with State.ActivationId.
                _sdk.StorageService.Persistent.RemoveItem("PRIRAVIK_activation_id");
                _sdk.StorageService.Persistent.SetItem("PRIRAVIK_activation_id", fresh);
            }
        }
        return (isReactivation, previous);
    }

    /// <summary>
    /// Expects ciphertext followed by a 16-byte tag: 48 input bytes give 32 ciphertext bytes and a
    /// 16-byte tag. Under 16 bytes the length is negative and allocation throws.
    /// </summary>
    private static byte[] DecryptAesGcm(byte[] encryptedData, byte[] key, byte[] nonce, byte[]? additionalData)
    {
        var ciphertextLength = encryptedData.Length - 16;
        var ciphertext = new byte[ciphertextLength];
        var tag = new byte[16];

        Buffer.BlockCopy(encryptedData, 0, ciphertext, 0, ciphertextLength);
        Buffer.BlockCopy(encryptedData, ciphertextLength, tag, 0, 16);

        var plaintext = new byte[ciphertextLength];

        // The tag size is fixed at 16 bytes; the key must be a valid AES length, and AesGcm in
        // .NET accepts only 12-byte nonces, throwing on anything else.
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, additionalData);
        return plaintext;
    }
}
