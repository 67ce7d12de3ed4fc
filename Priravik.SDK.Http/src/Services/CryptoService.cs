/*
 * Encrypts and decrypts single strings, raw byte arrays, string dictionaries, JSON trees and
 * line-based or CSV streams, and turns every structured form into the same JSON work-item
 * pipeline. For one value, the key is fetched by key id through the SDK key client and diversified
 * by a per-call function, the instance function or the control key. Under a field nonce it is
 * split further into a field key. The data is then padded and encrypted under the effective
 * security level, and an HMAC tag and a nomadic wrapper are added as configured. Structured inputs
 * are compiled from a schema into root and field selectors and resolved against a deep clone of
 * each document into work items that point at string leaves; batches of work items then rewrite
 * those leaves in place. Encryption with E, ALE and RLE consumes newly created key ids in an order
 * that GetJsonKeyAllocationOwners and ExecuteJsonEncryptWorkItemsAsync must share, while
 * decryption calls EvictCachedKeys after each single-use value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Csv;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Crypto.Algorithms;
using Priravik.SDK.Crypto.Encoding;
using Priravik.SDK.Crypto.Hashing;
using Priravik.SDK.Crypto.Operations;
using Priravik.SDK.Crypto.Utilities;
using Priravik.SDK.Http.Protocol;

namespace Priravik.SDK.Http.Services
{
    /// <summary>
    /// Cryptography service implementation for Priravik SDK.
    /// </summary>
    internal class CryptoService : ICryptoService
    {
        /// <summary>
        /// Supplies the key client, the control key, the instance diversify function, the active
        /// account and the table schema; ProcessStreamAsync can store a schema on it, and every
        /// later call on the same SDK then sees that schema.
        /// </summary>
        private readonly ICy4SDK _sdk;
        /// <summary>
        /// Default batch size, counted in documents or CSV rows, for the JSON line, table and CSV
        /// streams when the options leave BatchSize null; a batch is processed and written once
        /// this many are pending.
        /// </summary>
        private const int MaxJsonPendingDocuments = 1000;

        /// <summary>
        /// The SDK is stored without checks; a null sdk only fails once a method reaches for keys,
        /// schema or configuration.
        /// </summary>
        public CryptoService(ICy4SDK sdk)
        {
            _sdk = sdk;
        }

        /// <summary>
        /// Encrypts a string value.
        /// </summary>
        public async Task<string> EncryptValueAsync(
            string value,
            EncryptValueParams parameters,
            CancellationToken ct = default)
        {
            // Only null is refused here; an empty string passes on to the checks below, so a bad
            // parameter combination is still reported for empty input.
            if (value == null)
                throw new ValidationException("Value must be a string");

            // The key id is checked first because ResolveAndDiversifyKeyAsync looks it up and the
            // nomadic wrapper embeds it for DecryptValueCoreAsync to read back.
            if (string.IsNullOrEmpty(parameters.KeyId))
                throw new ValidationException("keyId is required for encryption");

            // Validate nomadic requirement (checksum is required for nomadic mode)
            if (parameters.Nomadic && !parameters.IncludeChecksum)
                throw new ValidationException("Checksum is required when encrypting nomadic values");

            // Pairing rules: CLE needs S or C, and A and ALE require each other. Example: security
            // A with protection E fails here before any key is fetched.
            ValidateSecurityProtection(parameters.Security, parameters.Protection);
            // The caller's nomadic flag is passed, so nomadic RLE under C passes without
            // AllowRawRle, while raw RLE under C needs it.
            ValidateRawRle(parameters.Nomadic, parameters.Security, parameters.Protection, parameters.AllowRawRle);

            // Empty input is returned unchanged for every level except A, with no key lookup;
            // under A an empty string goes through the full path, including the ALE length test.
            if (string.IsNullOrEmpty(value) && parameters.Security != SecurityLevel.A)
                return value ?? string.Empty;

            // The ALE fallback is judged on these UTF-8 bytes, so any length limit counts bytes,
            // not characters.
            var convertedValue = ByteConverter.FromUtf8(value);
            // From here on only the effective levels are used: for key context, cipher, tag and
            // wrapper. A value that fell back is labelled C/E in its wrapper.
            var (security, protection) = ApplyAleFallback(parameters.Security, parameters.Protection, convertedValue);

            // A fresh field nonce marks a version 2 nomadic value
            byte[]? fieldNonce = FieldNonce.UsesFieldNonce(parameters.Nomadic, protection.ToValue()) ? FieldNonce.NewNonce() : null;
            // The version string reaches the diversification context: "2" with a field nonce, "1"
            // for nomadic values without one, null for bare values. forEncryption makes a retired
            // key fail here. The built-in diversification path does not carry the version over, so
            // only custom functions see it.
            var (_, key) = await ResolveAndDiversifyKeyAsync(
                parameters.KeyId,
                security,
                parameters.Encoding,
                protection,
                parameters.Nomadic ? (fieldNonce != null ? "2" : "1") : null,
                parameters.DiversifyFn,
                ct,
                forEncryption: true
            ).ConfigureAwait(false);

            // With a field nonce every step below runs under the field key derived from it
            var fieldKey = fieldNonce != null ? FieldNonce.DeriveFieldKey(key, fieldNonce) : key;
            // Padding is added before encryption, so it sits inside the ciphertext; under G the
            // padding material comes from the same field key.
            var encryptedData = PadAndEncrypt(convertedValue, security, protection, fieldKey);

            // The nonce is prepended before the value is encoded
            byte[] wire = fieldNonce != null ? Concat(fieldNonce, encryptedData) : encryptedData;
            // Nonce and ciphertext are encoded as one unit with the caller's encoding, so
            // DecryptWithKeyAsync first decodes the whole data part and then splits off the nonce
            // bytes.
            string encryptedValue = ByteConverter.BytesToString(parameters.Encoding.ToValue(), wire);

            // A nomadic value always has IncludeChecksum set because of the check near the top, so
            // in effect this adds a tag exactly when IncludeChecksum is true.
            if (parameters.Nomadic || parameters.IncludeChecksum)
            {
                // The tag is keyed with the cipher key over the data as written
                byte[] cipherKey = DiversifiedKeyToCipherKey(security, fieldKey);
                // The tag bytes use the same encoding as the data and are concatenated directly
                // after it with no separator.
                string hmac = ByteConverter.BytesToString(parameters.Encoding.ToValue(), HmacCalculator.ComputeHmacArray(wire, cipherKey));
                encryptedValue += hmac;
            }

            if (parameters.Nomadic)
            {
                // Wrapping happens after the tag is appended, so the tag travels inside the
                // wrapper. The wrapper also holds the key id and the effective security, encoding
                // and protection, which DecryptValueCoreAsync prefers over its own parameters. The
                // version given here matches the one used for diversification.
                encryptedValue = NomadicEncryption.WrapNomadic(
                    encryptedValue,
                    parameters.KeyId,
                    security.ToValue(),
                    parameters.Encoding.ToValue(),
                    protection.ToValue(),
                    true,
                    fieldNonce != null ? "2" : "1"
                );
            }

            // FormatFn sees the finished string, wrapper included, and whatever it returns is the
            // result.
            return parameters.FormatFn != null ? parameters.FormatFn(encryptedValue) : encryptedValue;
        }

        /// <summary>
        /// Decrypts a string value.
        /// </summary>
        public async Task<string> DecryptValueAsync(
            string value,
            DecryptValueParams parameters,
            CancellationToken ct = default)
        {
            // Without a mask, every failure reaches the caller unchanged.
            if (parameters.Mask is null)
            {
                return await DecryptValueCoreAsync(value, parameters, ct).ConfigureAwait(false);
            }

            try
            {
                return await DecryptValueCoreAsync(value, parameters, ct).ConfigureAwait(false);
            }
            catch (Cy4Exception ex) when (ErrorCodes.IsMaskable(ex.Code))
            {
                // Only a Cy4Exception whose code ErrorCodes.IsMaskable accepts turns into the
                // mask; other codes and other exception types still propagate, and a successful
                // decrypt always returns the plaintext.
                return parameters.Mask;
            }
        }

        private async Task<string> DecryptValueCoreAsync(
            string value,
            DecryptValueParams parameters,
            CancellationToken ct)
        {
            // Null is refused even when a mask is set, if ValidationException carries a maskable
            // code; that follows from the filter in DecryptValueAsync.
            if (value == null)
                throw new ValidationException("Value must be a string");

            // Empty ciphertext becomes an empty string with no key lookup, CRC check or eviction,
            // because the eviction lives in the try further down.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // Splits the value into wrapper fields, data, tag and CRC; each wrapper field that
            // comes back empty falls back to the matching parameter below.
            var encryptedParts = NomadicEncryption.ParseEncryptedValue(
                value,
                parameters.IncludeChecksum,
                parameters.Encoding.ToValue()
            );

            // Example: a wrapper naming security G overrides parameters.Security C, so the
            // caller's levels apply only where the parsed part is empty.
            var security = !string.IsNullOrEmpty(encryptedParts.Security)
                ? CryptoEnumExtensions.ParseSecurityLevel(encryptedParts.Security)
                : parameters.Security;

            var encoding = !string.IsNullOrEmpty(encryptedParts.Encoding)
                ? CryptoEnumExtensions.ParseEncodingType(encryptedParts.Encoding)
                : parameters.Encoding;

            var protection = !string.IsNullOrEmpty(encryptedParts.Protection)
                ? CryptoEnumExtensions.ParseProtectionLevel(encryptedParts.Protection)
                : parameters.Protection;

            var keyId = !string.IsNullOrEmpty(encryptedParts.KeyId)
                ? encryptedParts.KeyId
                : parameters.KeyId;

            // The key id can come only from the wrapper or the parameters.
            if (string.IsNullOrEmpty(keyId))
                throw new ValidationException("Decryption failed: keyId is required");

            // Every key returned under this id is kept, in response order, since several keys may
            // share one id; the length check happens per key in DecryptWithKeyAsync.
            var keys = (await _sdk.Keys.GetKeysByKeyIdsAsync(new List<string> { keyId }, ct: ct).ConfigureAwait(false))
                .Results.Where(k => k.Id == keyId).ToList();

            if (keys.Count == 0)
                throw new CryptoException("Decryption failed: No key matching keyId");

            // The CRC is checked only when the value carries one, and only after the key lookup
            // has run.
            if (!string.IsNullOrEmpty(encryptedParts.Crc) && !NomadicEncryption.CrcCheck(encryptedParts))
                throw new ValidationException("Decryption failed: CRC check failed");

            // Under security A, a bare value past the ALE length limit was encrypted under C/E
            // instead, as EncryptValueAsync falls back to them, so it is decrypted under them too.
            if (security == SecurityLevel.A)
                (security, protection) = ApplyAleFallback(security, protection, ByteConverter.StringToBytes(encoding.ToValue(), encryptedParts.Data));

            // One context serves every candidate key; it mirrors the fields EncryptValueAsync
            // used, with the version taken from the value itself.
            var diversifyContext = new DiversifyContext
            {
                KeyId = keyId,
                Security = security.ToValue(),
                Encoding = encoding.ToValue(),
                Protection = protection.ToValue(),
                NomadicVersion = encryptedParts.Version
            };

            // The try surrounds the whole candidate loop, so the single-use eviction in finally
            // runs even when every key fails or the duplicate check throws.
            try
            {
                // Without an authentication tag, keys sharing one key_id can only be told apart under security G or S
                if (keys.Count > 1
                    && string.IsNullOrEmpty(encryptedParts.Hmac)
                    && security != SecurityLevel.G
                    && security != SecurityLevel.S)
                {
                    throw new CryptoException(
                        $"{keys.Count} keys share key_id {keyId} and the value carries no " +
                        "authentication tag to tell them apart; decrypting would return a plausible wrong answer");
                }

                // Each candidate but the last is tried with every exception swallowed, including
                // HMAC and cancellation failures; the last runs outside any catch so its exception
                // reaches the caller. With one key the loop body never runs.
                for (var i = 0; i < keys.Count - 1; i++)
                {
                    try
                    {
                        return await DecryptWithKeyAsync(
                            keys[i], security, encoding, protection,
                            encryptedParts, diversifyContext, parameters.DiversifyFn, ct
                        ).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Try the next key sharing this key_id
                    }
                }

                return await DecryptWithKeyAsync(
                    keys[keys.Count - 1], security, encoding, protection,
                    encryptedParts, diversifyContext, parameters.DiversifyFn, ct
                ).ConfigureAwait(false);
            }
            finally
            {
                // Protection 0/2 keep the key for the rest of the row's decrypts, so only the single-use Protections 1/3 evict
                if (IsSingleUseProtection(protection))
                    _sdk.Keys.EvictCachedKeys(new[] { keyId });
            }
        }

        /// <summary>
        /// ALE and E are the protections that use a fresh key per value. See the JSON key allocation,
        /// which creates one key per C or E field.
        /// </summary>
        internal static bool IsSingleUseProtection(ProtectionLevel protection) =>
            protection == ProtectionLevel.ALE || protection == ProtectionLevel.E;

        /// <summary>
        /// Encrypts raw bytes and returns a string.
        /// </summary>
        public async Task<string> EncryptRawAsync(
            byte[] plaintext,
            EncryptRawParams parameters,
            CancellationToken ct = default)
        {
            // Unlike EncryptValueAsync there is no empty-input shortcut and no wrapper or field
            // nonce: an empty array is padded and encrypted like any other.
            ArgumentNullException.ThrowIfNull(plaintext);

            if (string.IsNullOrEmpty(parameters.KeyId))
                throw new ValidationException("keyId is required for encryption");

            ValidateSecurityProtection(parameters.Security, parameters.Protection);
            // Raw values count as non-nomadic here, so RLE under C always needs AllowRawRle.
            ValidateRawRle(false, parameters.Security, parameters.Protection, parameters.AllowRawRle);

            // DecryptRawWithKeyAsync runs the same test on the decoded ciphertext to choose the
            // matching levels.
            var (security, protection) = ApplyAleFallback(parameters.Security, parameters.Protection, plaintext);

            // A null version marks a raw value in the diversification context; the undiversified
            // key bytes are discarded.
            var (_, diversifiedKey) = await ResolveAndDiversifyKeyAsync(
                parameters.KeyId,
                security,
                parameters.Encoding,
                protection,
                null,
                parameters.DiversifyFn,
                ct,
                forEncryption: true
            ).ConfigureAwait(false);

            var encryptedData = PadAndEncrypt(plaintext, security, protection, diversifiedKey);

            var encryptedValue = ByteConverter.BytesToString(parameters.Encoding.ToValue(), encryptedData);

            // The tag uses the cipher key, which under G is derived from the diversified key, over
            // the ciphertext alone, and is appended with no separator; DecryptRawWithKeyAsync cuts
            // it off by its encoded length.
            if (parameters.IncludeChecksum)
            {
                var cipherKey = DiversifiedKeyToCipherKey(security, diversifiedKey);
                var hmac = ByteConverter.BytesToString(parameters.Encoding.ToValue(), HmacCalculator.ComputeHmacArray(encryptedData, cipherKey));
                return encryptedValue + hmac;
            }

            return encryptedValue;
        }

        /// <summary>
        /// Decrypts a string value back to raw bytes.
        /// </summary>
        public async Task<byte[]> DecryptRawAsync(
            string encrypted,
            DecryptRawParams parameters,
            CancellationToken ct = default)
        {
            // The wrapper calls EvictCachedKeys after every outcome: success, failure or empty
            // input. It does so when a key id is given and the requested protection, taken before
            // any ALE fallback, is single-use.
            try
            {
                return await DecryptRawCoreAsync(encrypted, parameters, ct).ConfigureAwait(false);
            }
            finally
            {
                if (!string.IsNullOrEmpty(parameters.KeyId) && IsSingleUseProtection(parameters.Protection))
                    _sdk.Keys.EvictCachedKeys(new[] { parameters.KeyId });
            }
        }

        private async Task<byte[]> DecryptRawCoreAsync(
            string encrypted,
            DecryptRawParams parameters,
            CancellationToken ct)
        {
            // Empty input yields an empty array before the key id is even checked.
            if (string.IsNullOrEmpty(encrypted))
                return Array.Empty<byte>();

            if (string.IsNullOrEmpty(parameters.KeyId))
                throw new ValidationException("Decryption failed: keyId is required");

            // Fails here when no key matches, or when any matching key's hex text is under 200
            // characters.
            var candidates = await ResolveKeyCandidatesAsync(parameters.KeyId, ct).ConfigureAwait(false);

            // Same guard as the value path, but the presence of a tag comes from the
            // IncludeChecksum flag instead of from a parsed value.
            if (candidates.Count > 1 && !parameters.IncludeChecksum
                && parameters.Security != SecurityLevel.G && parameters.Security != SecurityLevel.S)
            {
                throw new CryptoException(
                    $"{candidates.Count} keys share key_id {parameters.KeyId} and the value carries " +
                    "no authentication tag to tell them apart; decrypting would return a plausible wrong answer");
            }

            // Duplicates: try each in order, the last attempt's failure propagates unchanged
            for (var i = 0; i < candidates.Count - 1; i++)
            {
                try
                {
                    return await DecryptRawWithKeyAsync(encrypted, parameters, candidates[i], ct).ConfigureAwait(false);
                }
                catch
                {
                    // Try the next key sharing this key_id
                }
            }

            return await DecryptRawWithKeyAsync(encrypted, parameters, candidates[candidates.Count - 1], ct).ConfigureAwait(false);
        }

        private async Task<byte[]> DecryptRawWithKeyAsync(
            string encrypted,
            DecryptRawParams parameters,
            KeyResponse key,
            CancellationToken ct)
        {
            // Each candidate decodes and diversifies its own key, so a wrong duplicate fails on
            // the tag check or in Decrypt, and DecryptRawCoreAsync moves on.
            var keyBytes = HexEncoder.Decode(key.Key);

            string encodedData;
            string? encodedHmac = null;

            if (parameters.IncludeChecksum)
            {
                // The tag length in characters depends only on the encoding: 64 under H, 32 for
                // any other. Example: a 100-character H value splits into 36 data characters and
                // 64 tag characters. Input shorter than the tag length gives a negative split
                // point, and Substring throws.
                var hmacLength = parameters.Encoding == EncodingType.H ? 64 : 32;
                var splitPoint = encrypted.Length - hmacLength;
                encodedData = encrypted.Substring(0, splitPoint);
                encodedHmac = encrypted.Substring(splitPoint);
            }
            else
            {
                encodedData = encrypted;
            }

            var encryptedData = ByteConverter.StringToBytes(parameters.Encoding.ToValue(), encodedData);
            // Under security A, data past the ALE length limit was encrypted under C/E instead, as
            // EncryptRawAsync falls back to them, so the key is derived and used under them too.
            var (security, protection) = ApplyAleFallback(parameters.Security, parameters.Protection, encryptedData);

            // NomadicVersion stays null, as in EncryptRawAsync, so the context matches the one
            // used at encryption.
            var diversifyContext = new DiversifyContext
            {
                KeyId = parameters.KeyId,
                Security = security.ToValue(),
                Encoding = parameters.Encoding.ToValue(),
                Protection = protection.ToValue(),
                NomadicVersion = null
            };

            var diversifiedKey = await DiversifyKeyAsync(keyBytes, diversifyContext, parameters.DiversifyFn).ConfigureAwait(false);
            var cipherKey = DiversifiedKeyToCipherKey(security, diversifiedKey);

            // The tag is verified before any decryption, over the ciphertext bytes only, with a
            // constant-time comparison.
            if (encodedHmac != null)
            {
                var expectedHmac = ByteConverter.StringToBytes(parameters.Encoding.ToValue(), encodedHmac);
                var actualHmac = HmacCalculator.ComputeHmacArray(encryptedData, cipherKey);

                if (!ConstantTimeCompare.ConstantTimeArrayCompare(expectedHmac, actualHmac))
                    throw new CryptoException("Decryption failed: HMAC validation");
            }

            // Decryption takes the diversified key, while the tag was checked with the cipher key;
            // under G the two differ.
            var plaintext = Decrypt(security, encryptedData, diversifiedKey);

            // Padding is stripped only for padded protections with non-empty output, and no
            // version is passed, unlike the value path.
            if (ShouldUsePadding(protection) && plaintext.Length > 0)
                plaintext = RandomPadding.RemoveRandomPadding(plaintext, null);

            return plaintext;
        }

        public async Task<Dictionary<string, string>> EncryptObjectAsync(
            string table,
            Dictionary<string, string> data,
            List<string>? keysToUse = null,
            CancellationToken ct = default)
        {
            // Encryption passes keysToUse, or an empty list when it is null, as the precreated
            // ids, so this path never creates keys. E, ALE and RLE fields need enough ids in
            // keysToUse, in the order GetJsonKeyAllocationOwners would list their owners.
            return await ProcessObjectAsync(table, data, true, keysToUse, ct).ConfigureAwait(false);
        }

        public async Task<Dictionary<string, string>> DecryptObjectAsync(
            string table,
            Dictionary<string, string> data,
            List<string>? keysToUse = null,
            CancellationToken ct = default)
        {
            // Decryption ignores keysToUse; key ids come from each value's wrapper or the table
            // schema.
            return await ProcessObjectAsync(table, data, false, keysToUse, ct).ConfigureAwait(false);
        }

        public async Task EncryptStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            StreamOptions? options = null,
            CancellationToken ct = default)
        {
            // Null options become defaults, and a null BatchSize ends up as
            // MaxJsonPendingDocuments in ProcessJsonStreamAsync.
            await ProcessStreamAsync(table, readable, writable, true, options ?? new StreamOptions(), ct).ConfigureAwait(false);
        }

        public async Task DecryptStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            StreamOptions? options = null,
            CancellationToken ct = default)
        {
            await ProcessStreamAsync(table, readable, writable, false, options ?? new StreamOptions(), ct).ConfigureAwait(false);
        }

        public async Task EncryptCsvStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            CsvStreamOptions? options = null,
            CancellationToken ct = default)
        {
            // The CSV path requires a schema already on the SDK; unlike the table stream it reads
            // no schema block from the input.
            await ProcessCsvStreamAsync(table, readable, writable, true, options ?? new CsvStreamOptions(), ct).ConfigureAwait(false);
        }

        public async Task DecryptCsvStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            CsvStreamOptions? options = null,
            CancellationToken ct = default)
        {
            await ProcessCsvStreamAsync(table, readable, writable, false, options ?? new CsvStreamOptions(), ct).ConfigureAwait(false);
        }

        public async Task<JsonNode?> EncryptJsonAsync(
            JsonConvertSchema schema,
            JsonNode? data,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            // The input node is deep-cloned before any change, so the caller's tree is left as it
            // was and the clone is returned.
            return await ProcessJsonAsync(schema, data, true, options ?? new JsonConvertOptions(), ct).ConfigureAwait(false);
        }

        public async Task<JsonNode?> DecryptJsonAsync(
            JsonConvertSchema schema,
            JsonNode? data,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            return await ProcessJsonAsync(schema, data, false, options ?? new JsonConvertOptions(), ct).ConfigureAwait(false);
        }

        public async Task<T?> EncryptJsonAsync<T>(
            JsonConvertSchema schema,
            T? data,
            JsonTypeInfo<T> jsonTypeInfo,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            // Typed overloads round-trip through JsonNode with the given type info; a null input
            // becomes a null node, and a null result comes back as default(T).
            var node = data is null ? null : JsonSerializer.SerializeToNode(data, jsonTypeInfo);
            var result = await EncryptJsonAsync(schema, node, options, ct).ConfigureAwait(false);
            return result is null ? default : result.Deserialize(jsonTypeInfo);
        }

        public async Task<T?> DecryptJsonAsync<T>(
            JsonConvertSchema schema,
            T? data,
            JsonTypeInfo<T> jsonTypeInfo,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            var node = data is null ? null : JsonSerializer.SerializeToNode(data, jsonTypeInfo);
            var result = await DecryptJsonAsync(schema, node, options, ct).ConfigureAwait(false);
            return result is null ? default : result.Deserialize(jsonTypeInfo);
        }

        public async Task EncryptJsonStreamAsync(
            JsonConvertSchema schema,
            Stream readable,
            Stream writable,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            await ProcessJsonStreamAsync(schema, readable, writable, true, options ?? new JsonConvertOptions(), ct).ConfigureAwait(false);
        }

        public async Task DecryptJsonStreamAsync(
            JsonConvertSchema schema,
            Stream readable,
            Stream writable,
            JsonConvertOptions? options = null,
            CancellationToken ct = default)
        {
            await ProcessJsonStreamAsync(schema, readable, writable, false, options ?? new JsonConvertOptions(), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Every key sharing a key id, in order: the first is the primary pick, the rest are fallbacks
        /// </summary>
        private async Task<List<KeyResponse>> ResolveKeyCandidatesAsync(string keyId, CancellationToken ct)
        {
            var response = await _sdk.Keys.GetKeysByKeyIdsAsync(new List<string> { keyId }, ct: ct).ConfigureAwait(false);
            // Filtering by Id drops any keys the response returns for other ids.
            var keys = response.Results.Where(k => k.Id == keyId).ToList();

            if (keys.Count == 0)
                throw new CryptoException("No key matching keyId: " + keyId);

            foreach (var key in keys)
            {
                // One short key, measured in hex characters, fails the whole lookup even if
                // another candidate is long enough; 200 hex characters decode to 100 bytes.
                if (key.Key.Length < 200)
                    throw new KeyTooShortException("Key is too short");
            }

            return keys;
        }

        private async Task<KeyResponse> ResolveSingleKeyAsync(string keyId, CancellationToken ct)
        {
            var response = await _sdk.Keys.GetKeysByKeyIdsAsync(new List<string> { keyId }, ct: ct).ConfigureAwait(false);
            // Only the first matching key is used, the same key ResolveKeyCandidatesAsync lists
            // first; the encrypt paths need exactly one.
            var key = response.Results.FirstOrDefault(k => k.Id == keyId);
            if (key == null)
            {
                throw new CryptoException("No key matching keyId: " + keyId);
            }
            if (key.Key.Length < 200)
            {
                throw new KeyTooShortException("Key is too short");
            }

            return key;
        }

        private async Task<(byte[] KeyBytes, byte[] DiversifiedKey)> ResolveAndDiversifyKeyAsync(
            string keyId,
            SecurityLevel security,
            EncodingType encoding,
            ProtectionLevel protection,
            string? nomadicVersion,
            DiversifyFn? diversifyFn,
            CancellationToken ct,
            bool forEncryption = false)
        {
            var key = await ResolveSingleKeyAsync(keyId, ct).ConfigureAwait(false);
            // The retired flag blocks encryption only; a missing Flags object counts as not
            // retired, and decryption never checks it.
            if (forEncryption && key.Flags?.Retired == true)
                throw new KeyRetiredException("Encryption failed: key " + keyId + " is retired");

            // Both callers discard these raw key bytes and keep only the diversified key.
            var keyBytes = HexEncoder.Decode(key.Key);

            var diversifyContext = new DiversifyContext
            {
                KeyId = keyId,
                Security = security.ToValue(),
                Encoding = encoding.ToValue(),
                Protection = protection.ToValue(),
                NomadicVersion = nomadicVersion
            };

            var diversifiedKey = await DiversifyKeyAsync(keyBytes, diversifyContext, diversifyFn).ConfigureAwait(false);
            return (keyBytes, diversifiedKey);
        }

        /// <summary>
        /// Three checks run in order, and the first that fails decides the message. Example: CLE
        /// with G fails the first, A with RLE the second, ALE with C the third.
        /// </summary>
        private static void ValidateSecurityProtection(SecurityLevel security, ProtectionLevel protection)
        {
            if (protection == ProtectionLevel.CLE && security != SecurityLevel.S && security != SecurityLevel.C)
            {
                throw new ValidationException("CRYPTO_PROTECTION.CLE may only be used with CRYPTO_SECURITY.S or CRYPTO_SECURITY.C.");
            }

            if (security == SecurityLevel.A && protection != ProtectionLevel.ALE)
            {
                throw new ValidationException("CRYPTO_SECURITY.A may only be used with CRYPTO_PROTECTION.ALE.");
            }

            if (protection == ProtectionLevel.ALE && security != SecurityLevel.A)
            {
                throw new ValidationException("CRYPTO_PROTECTION.ALE may only be used with CRYPTO_SECURITY.A.");
            }
        }

        private static void ValidateRawRle(bool nomadic, SecurityLevel security, ProtectionLevel protection, bool allowRawRle)
        {
            // Non-nomadic RLE under security C shares one keystream across values, so it is refused unless the caller opts in
            if (!nomadic && protection == ProtectionLevel.RLE && security == SecurityLevel.C && !allowRawRle)
            {
                throw new ValidationException("Encryption failed: raw RLE under security C shares one keystream across the row; use nomadic RLE, security G or S, or set AllowRawRle");
            }
        }

        /// <summary>
        /// Under security A, data that fails the ALE byte length check falls back to security C with protection E.
        /// </summary>
        private static (SecurityLevel Security, ProtectionLevel Protection) ApplyAleFallback(
            SecurityLevel security, ProtectionLevel protection, byte[] data) =>
            security == SecurityLevel.A && !AtomicLevelEncryption.ValidateByteLength(data)
                ? (SecurityLevel.C, ProtectionLevel.E)
                : (security, protection);

        /// <summary>
        /// Prepends random padding for the padded protections, then encrypts under the given security level.
        /// </summary>
        private static byte[] PadAndEncrypt(
            byte[] plaintext,
            SecurityLevel security,
            ProtectionLevel protection,
            byte[] diversifiedKey)
        {
            byte[] processedData;

            if (ShouldUsePadding(protection))
            {
                // Under G the diversified key supplies material that shapes the padding; for other
                // levels PrependRandomPadding receives null material.
                var paddingMaterial = GetRandomMaterialFromKey(security, diversifiedKey) is byte[] material
                    ? RandomPadding.PaddingMaterialFromKey(material)
                    : null;
                processedData = RandomPadding.PrependRandomPadding(plaintext, paddingMaterial);
            }
            else
            {
                processedData = plaintext;
            }

            // The cipher always gets the key passed in, which for version 2 values is the field
            // key.
            return Encrypt(security, processedData, diversifiedKey);
        }

        private async Task<string> DecryptWithKeyAsync(
            KeyResponse key,
            SecurityLevel security,
            EncodingType encoding,
            ProtectionLevel protection,
            EncryptedValue encryptedParts,
            DiversifyContext diversifyContext,
            DiversifyFn? diversifyFn,
            CancellationToken ct)
        {
            // The length check is per key, so a short duplicate fails only its own attempt and the
            // candidate loop can still reach a later key.
            if (key.Key.Length < 200)
                throw new KeyTooShortException("Decryption failed: Key is too short");

            var keyBytes = HexEncoder.Decode(key.Key);
            var diversifiedKey = await DiversifyKeyAsync(keyBytes, diversifyContext, diversifyFn).ConfigureAwait(false);

            // The data part is decoded with the effective encoding, which comes from the wrapper
            // when it names one.
            var encryptedData = ByteConverter.StringToBytes(encoding.ToValue(), encryptedParts.Data);

            // Version 2 carries a 16-byte field nonce at the value's head and decrypts under the field key it derives
            var fieldKey = diversifiedKey;
            var wireData = encryptedData;
            if (encryptedParts.Version == "2")
            {
                // Example: a data part that decodes to 10 bytes is refused; exactly 16 bytes leave
                // an empty ciphertext after the nonce.
                if (encryptedData.Length < 16)
                    throw new CryptoException("Decryption failed: value is shorter than its field nonce");

                fieldKey = FieldNonce.DeriveFieldKey(diversifiedKey, encryptedData[..16]);
                wireData = encryptedData[16..];
            }

            var cipherKey = DiversifiedKeyToCipherKey(security, fieldKey);

            if (!string.IsNullOrEmpty(encryptedParts.Hmac))
            {
                var expectedHmac = ByteConverter.StringToBytes(encoding.ToValue(), encryptedParts.Hmac);
                // The tag covers the full decoded data, nonce included, matching
                // EncryptValueAsync, which tags the nonce-prefixed bytes.
                var actualHmac = HmacCalculator.ComputeHmacArray(encryptedData, cipherKey);

                if (!ConstantTimeCompare.ConstantTimeArrayCompare(expectedHmac, actualHmac))
                    throw new CryptoException("Decryption failed: HMAC validation");
            }

            // Decryption runs under the field key on the bytes after the nonce; for versions other
            // than "2" both are unchanged.
            var plaintext = Decrypt(security, wireData, fieldKey);

            // The value's nomadic version is handed to RemoveRandomPadding along with the
            // plaintext.
            var decrypted = ShouldUsePadding(protection) && plaintext.Length > 0
                ? RandomPadding.RemoveRandomPadding(plaintext, encryptedParts.Version)
                : plaintext;

            // Version 0 values decode as byte strings, later versions as UTF-8
            return encryptedParts.Version == "0"
                ? ByteStringEncoder.Encode(decrypted)
                : ByteConverter.ToUtf8(decrypted);
        }

        /// <summary>
        /// Per-call DiversifyFn wins, else the instance fn, else the built-in diversification
        /// runs against this instance's controlKey.
        /// </summary>
        private async Task<byte[]> DiversifyKeyAsync(byte[] key, DiversifyContext context, DiversifyFn? perCallDiversifyFn)
        {
            if (perCallDiversifyFn != null)
            {
                return await perCallDiversifyFn(key, context).ConfigureAwait(false);
            }

            if (_sdk.DiversifyFn != null)
            {
                return await _sdk.DiversifyFn(key, context).ConfigureAwait(false);
            }

            // The built-in path needs a control key; with no control key and no diversify
            // function, every encrypt and decrypt fails here.
            var controlKey = _sdk.ControlKey;
            if (string.IsNullOrEmpty(controlKey))
            {
                throw new ValidationException("controlKey is required for key diversification. Either configure a controlKey or provide a custom diversifyFn.");
            }

            // The built-in path gets a fresh context with key id, security, encoding and
            // protection only; NomadicVersion is not copied into it.
            return KeyDiversifier.Diversify(key, controlKey, new DiversifyContext
            {
                KeyId = context.KeyId,
                Security = context.Security,
                Encoding = context.Encoding,
                Protection = context.Protection
            });
        }

        /// <summary>
        /// One dotted step of a root selector; Iterate marks a step written with [] or [*], whose
        /// array elements each become a separate match.
        /// </summary>
        private sealed record RootSegment(string Key, bool Iterate);

        /// <summary>
        /// A schema field compiled once per schema call: the selector text for messages and skip
        /// reports, its dotted path split into property names, and its crypto settings.
        /// </summary>
        private sealed record CompiledField(
            string Selector,
            List<string> Segments,
            JsonFieldConfig Config);

        /// <summary>
        /// A schema target with its root parsed into segments and its fields compiled; Root keeps
        /// the raw text for error messages.
        /// </summary>
        private sealed record CompiledTarget(
            string Root,
            List<RootSegment> RootSegments,
            List<CompiledField> Fields);

        /// <summary>
        /// A string leaf found in a document; Parent and Key let the encrypted or decrypted result
        /// be written back in place of Value.
        /// </summary>
        private sealed record ResolvedField(
            string Root,
            string Selector,
            JsonFieldConfig Config,
            JsonObject Parent,
            string Key,
            string Value);

        /// <summary>
        /// The resolved fields of one matched root object; on encryption this is the unit that
        /// shares a single RLE key.
        /// </summary>
        private sealed record RootWorkItem(List<ResolvedField> Fields);

        /// <summary>
        /// A deep-cloned document and the work items that point into that clone; running the work
        /// items changes Output and never the caller's node.
        /// </summary>
        private sealed record PreparedJsonDocument(
            JsonNode? Output,
            List<RootWorkItem> WorkItems);

        private async Task<JsonNode?> ProcessJsonAsync(
            JsonConvertSchema schema,
            JsonNode? data,
            bool encrypting,
            JsonConvertOptions options,
            CancellationToken ct,
            List<string>? precreatedKeyIds = null)
        {
            // The schema is compiled on every call; null data yields no work items and a null
            // result.
            var compiled = CompileJsonSchema(schema);
            var prepared = PrepareJsonDocument(data, compiled, options);
            // precreatedKeyIds is non-null only when ProcessObjectAsync encrypts; everything else
            // lets encryption create keys.
            await ExecuteJsonWorkItemsAsync(prepared.WorkItems, encrypting, ct, precreatedKeyIds).ConfigureAwait(false);
            return prepared.Output;
        }

        private async Task ProcessJsonStreamAsync(
            JsonConvertSchema schema,
            Stream readable,
            Stream writable,
            bool encrypting,
            JsonConvertOptions options,
            CancellationToken ct)
        {
            // Example: BatchSize 0 or -5 fails here, while null uses 1000.
            var batchSize = options.BatchSize ?? MaxJsonPendingDocuments;
            if (batchSize <= 0)
                throw new ValidationException("batchSize must be a positive integer.");

            var compiled = CompileJsonSchema(schema);
            var pending = new List<PreparedJsonDocument>();
            var processedCount = 0;
            // Both streams stay open for the caller; AutoFlush pushes each written line straight
            // through to the output stream.
            using var reader = new StreamReader(readable, leaveOpen: true);
            using var writer = new StreamWriter(writable, leaveOpen: true) { AutoFlush = true };

            // Runs every document's work items together, then writes one line per document in
            // input order. A failure during the crypto work leaves no line of that batch written.
            async Task FlushBatchAsync()
            {
                if (pending.Count == 0)
                    return;

                // The work items of every document in the batch run together in one pass
                await ExecuteJsonWorkItemsAsync(
                    pending.SelectMany(doc => doc.WorkItems).ToList(),
                    encrypting,
                    ct).ConfigureAwait(false);

                foreach (var doc in pending)
                    await writer.WriteLineAsync(doc.Output?.ToJsonString() ?? "null").ConfigureAwait(false);

                // Progress is cumulative. Example: BatchSize 2 and five documents report 2, then
                // 4, then 5.
                processedCount += pending.Count;
                options.OnProgress?.Invoke(processedCount);
                pending.Clear();
            }

            // Input holds one JSON document per line; blank lines are skipped without an output
            // line, so output lines match the non-blank input lines one to one.
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                JsonNode? documentNode;
                try
                {
                    // A line reading null parses to a null node, creates no work and is written
                    // back as null.
                    documentNode = JsonNode.Parse(line);
                }
                catch (JsonException ex)
                {
                    throw new ValidationException($"Error processing record: {ex.Message}");
                }

                // Fields are resolved at once, so missing-field and non-string errors surface
                // while reading, before the pending batch is processed.
                pending.Add(PrepareJsonDocument(documentNode, compiled, options));
                if (pending.Count >= batchSize)
                    await FlushBatchAsync().ConfigureAwait(false);
            }

            // Processes the final partial batch, which may be empty.
            await FlushBatchAsync().ConfigureAwait(false);
            await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        private static PreparedJsonDocument PrepareJsonDocument(
            JsonNode? data,
            List<CompiledTarget> compiled,
            JsonConvertOptions options)
        {
            // Cloning comes first because the work items keep parents inside the clone; writes
            // through them never touch the input.
            var output = data?.DeepClone();
            return new PreparedJsonDocument(output, CollectJsonWorkItems(output, compiled, options));
        }

        private static List<CompiledTarget> CompileJsonSchema(JsonConvertSchema schema)
        {
            // At least one target is required; a target with no fields is allowed and yields work
            // items with no fields.
            if (schema.Targets.Count == 0)
                throw new ValidationException("JsonConvertSchema must include at least one target.");

            return schema.Targets.Select(target => new CompiledTarget(
                target.Root,
                ParseRootSelector(target.Root),
                target.Fields.Select(field => new CompiledField(
                    field.Key,
                    SplitFieldPath(field.Key),
                    field.Value)).ToList())).ToList();
        }

        private static List<RootSegment> ParseRootSelector(string selector)
        {
            // Empty, "." or "$" select the document itself. Examples: "$.orders[].lines" gives
            // orders (iterating) then lines, ".a.b" gives a then b, "$a" gives a, and "$..a" gives
            // a because empty parts are dropped.
            var trimmed = selector.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed == "." || trimmed == "$")
                return new List<RootSegment>();

            var normalized = trimmed.StartsWith("$.", StringComparison.Ordinal)
                ? trimmed[2..]
                : trimmed.StartsWith(".", StringComparison.Ordinal)
                    ? trimmed[1..]
                    : trimmed.StartsWith("$", StringComparison.Ordinal)
                        ? trimmed[1..].TrimStart('.')
                        : trimmed;

            // Reached only when nothing but the prefix remains, as with "$.".
            if (string.IsNullOrWhiteSpace(normalized))
                throw new ValidationException("Invalid root selector");

            // A part ending in [] or [*] iterates over an array, and the suffix is cut from its
            // key; any other part is a plain property step.
            return normalized
                .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => part.EndsWith("[]", StringComparison.Ordinal)
                    ? new RootSegment(part[..^2], true)
                    : part.EndsWith("[*]", StringComparison.Ordinal)
                        ? new RootSegment(part[..^3], true)
                        : new RootSegment(part, false))
                .ToList();
        }

        private static List<JsonNode> GetRootMatches(JsonNode? doc, List<RootSegment> segments)
        {
            // A null document yields no matches, so nothing is resolved or reported for it.
            var matches = new List<JsonNode>();
            if (doc is not null)
                matches.Add(doc);

            foreach (var segment in segments)
            {
                var nextMatches = new List<JsonNode>();
                foreach (var match in matches)
                {
                    // Non-objects, missing properties and, for iterating steps, non-array values
                    // drop out silently; unmatched roots are never reported.
                    if (match is not JsonObject objectNode)
                        continue;

                    if (!objectNode.TryGetPropertyValue(segment.Key, out var value))
                        continue;

                    if (segment.Iterate)
                    {
                        if (value is JsonArray arrayValue)
                            nextMatches.AddRange(arrayValue!);
                    }
                    else
                    {
                        // A property holding JSON null adds a null entry, which the next step or
                        // CollectJsonWorkItems then drops as not an object.
                        nextMatches.Add(value!);
                    }
                }
                matches = nextMatches;
            }

            return matches;
        }

        /// <summary>
        /// "a.b" becomes a and b; empty parts are dropped, so "a..b" is the same path, and "" or
        /// "." gives no segments, which TryResolveField flags as an invalid parent.
        /// </summary>
        private static List<string> SplitFieldPath(string selector) =>
            selector.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        private static bool TryResolveField(
            JsonNode? root,
            List<string> segments,
            out JsonObject parent,
            out string key,
            out JsonNode? value,
            out bool invalidParent)
        {
            // Placeholders fill the out parameters on failure; callers read parent and key only
            // after a true result.
            parent = new JsonObject();
            key = string.Empty;
            value = null;
            invalidParent = false;

            if (segments.Count == 0)
            {
                invalidParent = true;
                return false;
            }

            JsonNode? current = root;
            // Walks every segment but the last. A non-object on the way flags an invalid parent,
            // while a missing property just returns false. Example: path a.b.c on {a:{b:5}} is an
            // invalid parent; on {a:{}} it is missing.
            for (var i = 0; i < segments.Count - 1; i++)
            {
                if (current is not JsonObject currentObject)
                {
                    invalidParent = true;
                    return false;
                }

                if (!currentObject.TryGetPropertyValue(segments[i], out current))
                    return false;
            }

            if (current is not JsonObject target)
            {
                invalidParent = true;
                return false;
            }

            parent = target;
            key = segments[^1];
            // Returns true even when the property holds JSON null; CollectJsonWorkItems then
            // treats that null as a non-string value.
            return target.TryGetPropertyValue(key, out value);
        }

        private static List<RootWorkItem> CollectJsonWorkItems(
            JsonNode? doc,
            List<CompiledTarget> targets,
            JsonConvertOptions options)
        {
            var workItems = new List<RootWorkItem>();

            foreach (var target in targets)
            {
                foreach (var match in GetRootMatches(doc, target.RootSegments))
                {
                    // Each matched object gives one work item per target even when none of its
                    // fields resolve, so two targets that match one object give two separate
                    // items.
                    if (match is not JsonObject)
                        continue;

                    var fields = new List<ResolvedField>();
                    foreach (var field in target.Fields)
                    {
                        if (!TryResolveField(match, field.Segments, out var parent, out var key, out var rawValue, out var invalidParent))
                        {
                            // The skip is reported before the Error check, so the callback fires
                            // even when the field then throws.
                            ReportSkipped(options, target.Root, field.Selector, "missing_field");
                            if (options.OnMissingField == JsonMissingFieldBehavior.Error)
                            {
                                throw new ValidationException(invalidParent
                                    ? $"Field \"{field.Selector}\" has an invalid parent under root \"{target.Root}\""
                                    : $"Field \"{field.Selector}\" was not found under root \"{target.Root}\"");
                            }
                            continue;
                        }

                        // Only JSON strings are processed. Numbers, booleans, null, objects and
                        // arrays are reported as non_string_value with their JSON text and, unless
                        // set to error, left unchanged.
                        if (rawValue is not JsonValue rawJsonValue || !rawJsonValue.TryGetValue<string>(out var value))
                        {
                            ReportSkipped(options, target.Root, field.Selector, "non_string_value", rawValue);
                            if (options.OnNonStringField == JsonNonStringFieldBehavior.Error)
                                throw new ValidationException($"Field \"{field.Selector}\" under root \"{target.Root}\" must be a string");
                            continue;
                        }

                        fields.Add(new ResolvedField(target.Root, field.Selector, field.Config, parent, key, value));
                    }

                    workItems.Add(new RootWorkItem(fields));
                }
            }

            return workItems;
        }

        private static void ReportSkipped(JsonConvertOptions options, string root, string field, string reason, JsonNode? value = null)
        {
            // Value is serialized JSON text; for missing fields it stays null.
            options.OnFieldSkipped?.Invoke(new JsonSkippedFieldInfo
            {
                Root = root,
                Field = field,
                Reason = reason,
                Value = value?.ToJsonString()
            });
        }

        private async Task ExecuteJsonWorkItemsAsync(List<RootWorkItem> items, bool encrypting, CancellationToken ct, List<string>? precreatedKeyIds = null)
        {
            // An empty batch skips key creation and the decrypt prefetch entirely.
            if (items.Count == 0)
                return;

            if (encrypting)
            {
                await ExecuteJsonEncryptWorkItemsAsync(items, ct, precreatedKeyIds).ConfigureAwait(false);
                return;
            }

            await ExecuteJsonDecryptWorkItemsAsync(items, ct).ConfigureAwait(false);
        }

        private async Task ExecuteJsonEncryptWorkItemsAsync(List<RootWorkItem> items, CancellationToken ct, List<string>? precreatedKeyIds = null)
        {
            // The precreated list is copied because ResolveEncryptKeyId removes ids from it as
            // fields consume them. Owners are resolved only when keys are created for them.
            var createdKeyIds = precreatedKeyIds?.ToList() ?? await CreateKeysForOwnersAsync(GetJsonKeyAllocationOwners(items), ct).ConfigureAwait(false);

            foreach (var item in items)
            {
                string? rleKeyId = null;
                // The RLE key is taken before any field because GetJsonKeyAllocationOwners lists
                // an item's RLE owner ahead of its E and ALE owners; taking it later would shift
                // every following id to the wrong owner.
                if (item.Fields.Any(field => field.Config.Protection == ProtectionLevel.RLE))
                {
                    if (createdKeyIds.Count == 0)
                        throw new ValidationException("Not enough RLE keys created");

                    rleKeyId = createdKeyIds[0];
                    createdKeyIds.RemoveAt(0);
                }

                foreach (var field in item.Fields)
                {
                    // E and ALE fields each take the next id in field order; CLE and other
                    // protections use the key id from their config.
                    var keyId = ResolveEncryptKeyId(field, createdKeyIds, ref rleKeyId);

                    // Nomadic and IncludeChecksum default to true when the field config leaves
                    // them null, so schema fields are wrapped and tagged unless turned off.
                    var encrypted = await EncryptValueAsync(
                        field.Value,
                        new EncryptValueParams
                        {
                            KeyId = keyId,
                            Protection = field.Config.Protection,
                            Security = field.Config.Security,
                            Encoding = field.Config.Encoding,
                            Nomadic = field.Config.Nomadic ?? true,
                            IncludeChecksum = field.Config.IncludeChecksum ?? true
                        },
                        ct
                    ).ConfigureAwait(false);

                    field.Parent[field.Key] = encrypted;
                }

                rleKeyId = null;
            }
        }

        private async Task ExecuteJsonDecryptWorkItemsAsync(List<RootWorkItem> items, CancellationToken ct)
        {
            // Key ids come from each value's wrapper, or from the field config when the parsed
            // value has none; they are de-duplicated and requested in one call before any field is
            // decrypted.
            var keyIdsToPrefetch = items
                .SelectMany(item => item.Fields)
                .Select(GetDecryptPrefetchKeyId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .Cast<string>()
                .ToList();

            // The response is discarded; each DecryptValueAsync below still requests its own key
            // id.
            await FetchKeysByIdsAsync(keyIdsToPrefetch, ct).ConfigureAwait(false);

            foreach (var field in items.SelectMany(item => item.Fields))
            {
                // Fields are decrypted one at a time in document and field order; with a Mask
                // configured, a maskable failure leaves the mask in place of the plaintext.
                var decrypted = await DecryptValueAsync(
                    field.Value,
                    new DecryptValueParams
                    {
                        KeyId = field.Config.KeyId,
                        Protection = field.Config.Protection,
                        Security = field.Config.Security,
                        Encoding = field.Config.Encoding,
                        Nomadic = field.Config.Nomadic ?? true,
                        IncludeChecksum = field.Config.IncludeChecksum ?? true,
                        Mask = field.Config.Mask
                    },
                    ct
                ).ConfigureAwait(false);

                field.Parent[field.Key] = decrypted;
            }
        }

        /// <summary>
        /// Lists one owner per key to create, in the order ExecuteJsonEncryptWorkItemsAsync
        /// consumes ids: per item, one entry for all its RLE fields, then one per E or ALE field in
        /// field order. Example: fields RLE, E, RLE, ALE give three owners: the RLE owner, then E,
        /// then ALE. CLE and other fields add none.
        /// </summary>
        private List<string?> GetJsonKeyAllocationOwners(List<RootWorkItem> items)
        {
            var owners = new List<string?>();

            foreach (var item in items)
            {
                var rleFields = item.Fields.Where(field => field.Config.Protection == ProtectionLevel.RLE).ToList();
                if (rleFields.Count > 0)
                {
                    var rleOwner = ResolveJsonKeyOwner(rleFields[0]);
                    // All RLE fields of one item share one key, so they must resolve to the same
                    // owner.
                    if (rleFields.Any(field => ResolveJsonKeyOwner(field) != rleOwner))
                        throw new ValidationException("RLE fields under one JSON root must use the same accountId");
                    owners.Add(rleOwner);
                }

                owners.AddRange(item.Fields
                    .Where(field => field.Config.Protection == ProtectionLevel.E || field.Config.Protection == ProtectionLevel.ALE)
                    .Select(ResolveJsonKeyOwner));
            }

            return owners;
        }

        private string? ResolveJsonKeyOwner(ResolvedField field)
        {
            // A field's AccountId takes precedence over the SDK's active account; if both are
            // blank the call fails, so no owner in the list is ever null or blank.
            var owner = string.IsNullOrWhiteSpace(field.Config.AccountId) ? _sdk.Config.Account : field.Config.AccountId;
            if (string.IsNullOrWhiteSpace(owner))
                throw new ValidationException($"accountId is required to create a key for field \"{field.Selector}\" when the SDK has no active account");
            return owner;
        }

        private static string ResolveEncryptKeyId(ResolvedField field, List<string> createdKeyIds, ref string? rleKeyId)
        {
            switch (field.Config.Protection)
            {
                case ProtectionLevel.CLE:
                    if (string.IsNullOrEmpty(field.Config.KeyId))
                        throw new ValidationException($"keyId is required for CLE field \"{field.Selector}\"");
                    return field.Config.KeyId!;

                case ProtectionLevel.E:
                case ProtectionLevel.ALE:
                {
                    if (createdKeyIds.Count == 0)
                        throw new ValidationException($"Not enough {field.Config.Protection} keys created");

                    var keyId = createdKeyIds[0];
                    createdKeyIds.RemoveAt(0);
                    return keyId;
                }

                case ProtectionLevel.RLE:
                {
                    // From ExecuteJsonEncryptWorkItemsAsync an RLE id is already assigned before
                    // any field, so this branch takes an id itself only when a caller has not.
                    if (rleKeyId == null)
                    {
                        if (createdKeyIds.Count == 0)
                            throw new ValidationException("Not enough RLE keys created");

                        rleKeyId = createdKeyIds[0];
                        createdKeyIds.RemoveAt(0);
                    }

                    return rleKeyId!;
                }

                // Every protection not listed above uses the configured key id, like CLE.
                default:
                    if (string.IsNullOrEmpty(field.Config.KeyId))
                        throw new ValidationException($"keyId is required for protection \"{field.Config.Protection}\" on field \"{field.Selector}\"");
                    return field.Config.KeyId!;
            }
        }

        private static string? GetDecryptPrefetchKeyId(ResolvedField field) =>
            NomadicEncryption.ParseEncryptedValue(
                field.Value,
                field.Config.IncludeChecksum ?? true,
                field.Config.Encoding.ToValue()).KeyId ?? field.Config.KeyId;

        private async Task<List<string>> CreateKeysForOwnersAsync(List<string?> ownerIds, CancellationToken ct)
        {
            if (ownerIds.Count == 0)
                return new List<string>();

            // Keys are created with one bulk call per distinct owner and written back to that
            // owner's positions, so the result lines up with ownerIds. Example: owners [a, b, a]
            // make one call for a with Qty 2 filling slots 0 and 2, and one for b filling slot 1.
            var keyIds = new string[ownerIds.Count];
            var groups = ownerIds
                .Select((ownerId, index) => new { ownerId, index })
                .GroupBy(item => item.ownerId);

            foreach (var group in groups)
            {
                var response = await _sdk.Keys.CreateBulkAsync(new CreateKeysParams
                {
                    Qty = group.Count(),
                    OwnerId = group.Key
                }, ct).ConfigureAwait(false);

                // A count mismatch is refused, because any other count would leave slots empty or
                // assign ids to the wrong positions.
                if (response.Results.Count != group.Count())
                    throw new ValidationException($"Key creation returned {response.Results.Count} keys; expected {group.Count()}");

                foreach (var item in group.Select((item, index) => new { item, index }))
                    keyIds[item.item.index] = response.Results[item.index].Id;
            }

            return keyIds.ToList();
        }

        private async Task FetchKeysByIdsAsync(List<string> keyIds, CancellationToken ct)
        {
            // An empty list makes no request.
            if (keyIds.Count == 0)
                return;

            await _sdk.Keys.GetKeysByKeyIdsAsync(keyIds, ct: ct).ConfigureAwait(false);
        }

        private static JsonConvertSchema TableSchemaToJsonSchema(SchemaTable tableSchema)
        {
            // A table schema becomes one target at the document root. Each entry's Field name, or
            // the entry key when Field is blank, is the dotted property path; two entries naming
            // the same field make ToDictionary throw. IncludeChecksum stays unset and so defaults
            // to true downstream.
            return new JsonConvertSchema
            {
                Targets = new List<JsonConvertTarget>
                {
                    new()
                    {
                        Root = "$",
                        Fields = tableSchema.ToDictionary(
                            entry => string.IsNullOrWhiteSpace(entry.Value.Field) ? entry.Key : entry.Value.Field,
                            entry => new JsonFieldConfig
                            {
                                Protection = entry.Value.Protection.ParseProtectionLevel(),
                                Security = entry.Value.Security.ParseSecurityLevel(),
                                Encoding = entry.Value.Encoding.ParseEncodingType(),
                                KeyId = entry.Value.KeyId,
                                AccountId = entry.Value.AccountId,
                                Nomadic = entry.Value.Nomadic,
                                Mask = entry.Value.Mask
                            })
                    }
                }
            };
        }

        private async Task<Dictionary<string, string>> ProcessObjectAsync(
            string table,
            Dictionary<string, string> data,
            bool encrypting,
            List<string>? keysToUse,
            CancellationToken ct)
        {
            // A missing schema and a missing table give the same error.
            var tableSchema = _sdk.Schema?.Tables?.GetValueOrDefault(table)
                ?? throw new ValidationException($"Table \"{table}\" not found in schema");

            var jsonSchema = TableSchemaToJsonSchema(tableSchema);
            // Each entry becomes a string property; a null value becomes JSON null, which is then
            // skipped as non-string.
            var node = new JsonObject(data.ToDictionary(pair => pair.Key, pair => (JsonNode?)JsonValue.Create(pair.Value)));
            var result = await ProcessJsonAsync(jsonSchema, node, encrypting, new JsonConvertOptions(), ct, encrypting ? (keysToUse ?? new List<string>()) : null).ConfigureAwait(false);
            // The output keeps the input's keys; properties holding null come back as empty
            // strings.
            return result is JsonObject obj ? obj.ToDictionary(pair => pair.Key, pair => pair.Value?.GetValue<string>() ?? string.Empty) : new Dictionary<string, string>();
        }

        private async Task ProcessStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            bool encrypting,
            StreamOptions options,
            CancellationToken ct)
        {
            // Only a BatchSize that is set is checked; null falls through to the JSON stream
            // default.
            if (options.BatchSize is <= 0)
                throw new ValidationException("batchSize must be a positive integer.");

            var source = readable;
            // The schema block is read only while the SDK has no schema. Once parsed it is stored
            // on the shared SDK, so later streams are read directly as JSON lines.
            if (_sdk.Schema is null)
            {
                // The stream opens with a begin_schema/end_schema block; the rows after it are buffered for processing
                var schemaLines = new List<string>();
                var bodyBuffer = new MemoryStream();
                var inSchema = false;

                // The whole input is read into memory before any row is processed.
                using var reader = new StreamReader(readable, leaveOpen: true);
                using var writer = new StreamWriter(bodyBuffer, leaveOpen: true);

                string? line;
                while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                {
                    // Markers are matched anywhere within a line, not only as whole lines.
                    if (line.Contains("<<< begin_schema >>>"))
                    {
                        inSchema = true;
                    }
                    else if (line.Contains("<<< end_schema >>>"))
                    {
                        // The schema is parsed when the end marker arrives; from then on,
                        // non-schema lines go to the buffer.
                        _sdk.Schema = PayloadBuilder.Deserialize<Schema>(string.Join("\n", schemaLines));
                        inSchema = false;
                    }
                    else if (inSchema)
                    {
                        schemaLines.Add(line);
                    }
                    else if (_sdk.Schema is not null)
                    {
                        await writer.WriteLineAsync(line).ConfigureAwait(false);
                    }
                    else if (!string.IsNullOrWhiteSpace(line))
                    {
                        // While no schema has been parsed, any non-blank line outside the block is
                        // refused.
                        throw new ValidationException("Schema not found at beginning of stream");
                    }
                }

                await writer.FlushAsync(ct).ConfigureAwait(false);
                // Rewinds the buffer so ProcessJsonStreamAsync reads the rows from the start.
                bodyBuffer.Position = 0;
                source = bodyBuffer;
            }

            // If the stream held no complete schema block, the schema is still null and the table
            // is reported missing.
            var tableSchema = _sdk.Schema?.Tables?.GetValueOrDefault(table)
                ?? throw new ValidationException($"Table \"{table}\" not found in schema");

            await ProcessJsonStreamAsync(
                TableSchemaToJsonSchema(tableSchema),
                source,
                writable,
                encrypting,
                new JsonConvertOptions { BatchSize = options.BatchSize, OnProgress = options.OnProgress },
                ct).ConfigureAwait(false);
        }

        private async Task ProcessCsvStreamAsync(
            string table,
            Stream readable,
            Stream writable,
            bool encrypting,
            CsvStreamOptions options,
            CancellationToken ct)
        {
            if (options.BatchSize is <= 0)
                throw new ValidationException("batchSize must be a positive integer.");

            var csvOptions = options.Csv;
            if (!csvOptions.HasHeaders)
                throw new ValidationException("CSV conversion requires headers to map schema fields to columns.");

            var tableSchema = _sdk.Schema?.Tables?.GetValueOrDefault(table)
                ?? throw new ValidationException($"Table \"{table}\" not found in schema");

            // The table schema is compiled once per stream; schema field names are matched against
            // CSV column names.
            var compiled = CompileJsonSchema(TableSchemaToJsonSchema(tableSchema));
            string[]? headers = null;
            var pending = new List<PreparedJsonDocument>();
            var processedCount = 0;
            // Default options apply to every row, so missing fields and non-strings follow the
            // defaults and no skip callback fires.
            var convertOptions = new JsonConvertOptions();
            var reader = new StreamingCsvReader();
            // Output encoding and buffer size come from the CSV options; the stream stays open for
            // the caller.
            using var writer = new StreamWriter(writable, csvOptions.Encoding, csvOptions.BufferSize, leaveOpen: true);

            async Task FlushBatchAsync()
            {
                if (pending.Count == 0)
                    return;

                // One CSV row per document; the whole batch runs as one set of work items
                await ExecuteJsonWorkItemsAsync(
                    pending.SelectMany(doc => doc.WorkItems).ToList(),
                    encrypting,
                    ct).ConfigureAwait(false);

                foreach (var doc in pending)
                {
                    // Output columns follow header order; a value missing from the object is
                    // written as an empty string.
                    var fields = new string[headers!.Length];
                    var obj = (JsonObject)doc.Output!;
                    for (var i = 0; i < headers.Length; i++)
                        fields[i] = obj[headers[i]]?.GetValue<string>() ?? string.Empty;

                    await writer.WriteLineAsync(CsvFormatter.FormatRecord(fields, csvOptions)).ConfigureAwait(false);
                }

                processedCount += pending.Count;
                options.OnProgress?.Invoke(processedCount);
                pending.Clear();
            }

            // The first record is the header row and is written through unchanged
            await foreach (var record in reader.ReadRecordsAsync(readable, csvOptions, ct).ConfigureAwait(false))
            {
                if (headers is null)
                {
                    headers = record;
                    await writer.WriteLineAsync(CsvFormatter.FormatRecord(headers, csvOptions)).ConfigureAwait(false);
                    continue;
                }

                // Exactly headers.Length entries per data row, header identity on the object
                var fields = CsvProcessor.AdjustRecordLength(record, headers.Length);
                // With duplicate header names the later column overwrites the earlier one, and on
                // output both columns carry that later value.
                var obj = new JsonObject();
                for (var i = 0; i < headers.Length; i++)
                    obj[headers[i]] = JsonValue.Create(fields[i]);

                pending.Add(PrepareJsonDocument(obj, compiled, convertOptions));
                // The same default of MaxJsonPendingDocuments rows applies when BatchSize is null.
                if (pending.Count >= (options.BatchSize ?? MaxJsonPendingDocuments))
                    await FlushBatchAsync().ConfigureAwait(false);
            }

            await FlushBatchAsync().ConfigureAwait(false);
            await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Only E and RLE add random padding; CLE and ALE encrypt the data as is.
        /// </summary>
        private static bool ShouldUsePadding(ProtectionLevel protection) =>
            protection == ProtectionLevel.E || protection == ProtectionLevel.RLE;

        /// <summary>
        /// Security G draws its padding material from the diversified key; the other levels use none.
        /// </summary>
        private static byte[]? GetRandomMaterialFromKey(SecurityLevel security, byte[] key) =>
            security == SecurityLevel.G
                ? AesGcmCipher.GetRandomMaterialFromKey(key)
                : null;

        private static byte[] Encrypt(SecurityLevel security, byte[] data, byte[] diversifiedKey)
        {
            // Only S, C, A and G have a cipher; any other level throws ValidationException.
            return security switch
            {
                SecurityLevel.S => SivCipher.Encrypt(data, diversifiedKey),
                SecurityLevel.C => TwisterCipher.Encrypt(data, diversifiedKey),
                SecurityLevel.A => AtomicLevelEncryption.Encrypt(data, diversifiedKey),
                SecurityLevel.G => AesGcmCipher.Encrypt(data, diversifiedKey),
                _ => throw new ValidationException("Encrypt failed: Invalid crypto security level")
            };
        }

        private static byte[] Decrypt(SecurityLevel security, byte[] data, byte[] diversifiedKey)
        {
            return security switch
            {
                SecurityLevel.S => SivCipher.Decrypt(data, diversifiedKey),
                SecurityLevel.C => TwisterCipher.Decrypt(data, diversifiedKey),
                SecurityLevel.A => AtomicLevelEncryption.Decrypt(data, diversifiedKey),
                SecurityLevel.G => AesGcmCipher.Decrypt(data, diversifiedKey),
                _ => throw new ValidationException("Decrypt failed: Invalid crypto security level")
            };
        }

        /// <summary>
        /// Security G derives its cipher key from the diversified key; the other levels use the diversified key as is.
        /// </summary>
        private static byte[] DiversifiedKeyToCipherKey(SecurityLevel security, byte[] diversifiedKey) =>
            security == SecurityLevel.G
                ? AesGcmCipher.DeriveCipherKey(diversifiedKey)
                : diversifiedKey;

        private static byte[] Concat(byte[] first, byte[] second)
        {
            // Builds a new array of both lengths combined; here it prepends the field nonce to the
            // ciphertext.
            var result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }
    }
}
