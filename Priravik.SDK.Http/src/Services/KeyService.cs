/*
 * Wraps the remote key endpoints and keeps a per-instance key cache in Session storage. Each
 * method builds a JSON request body, sends it through the split-endpoint handler and returns the
 * response data. Each cache value this class writes is prefixed with an owner tag hashed from the
 * token's identity plus a random GUID. When that identity changes, SyncOwner empties the cache,
 * bumps the generation and picks a new tag, so entries and writes from an older owner are
 * rejected. Key-id reads serve cached ids and fetch the rest with regional retry; created and
 * fetched keys are appended per id, deduplicated by hash, and encrypted when a cache encryption
 * key id is set. NLE decryption sums key streams remotely in chunks and combines them with a
 * control sum.
 */
using System.Linq;
using Priravik.SDK.Core;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Validation;
using Priravik.SDK.Core.Utilities;
using Priravik.SDK.Http.Protocol;
using System.Text.Json.Nodes;

namespace Priravik.SDK.Http.Services;

/// <summary>
/// Two locks guard the state: _ownerLock for owner fields and Session writes, and _cacheKeyLock for
/// fetching the cache key. The only nesting is _ownerLock taken while _cacheKeyLock is held, in
/// ResolveCacheKeyAsync.
/// </summary>
internal class KeyService : IKeyService
{
    private readonly ICy4SDK _sdk;
    private readonly ICsaSplitEndpointHandler _handler;
    /// <summary>
    /// Runs the attempts of one keys fetch across routes; it is built from the policy on every
    /// construction, while the manager below is shared when a caller passes one in.
    /// </summary>
    private readonly RegionalRetryExecutor _regionalRetryExecutor;
    private readonly RegionalRetryManager _regionalRetryManager;
    /// <summary>
    /// Sits between the owner tag and the payload; the tag is always 32 hex characters, so the
    /// separator is at index 32 of a tagged value.
    /// </summary>
    private const char TagSeparator = ':';

    // _cachedIds == exactly the entry ids this SDK instance put in Session storage.
    private readonly HashSet<string> _cachedIds = new();
    // _ownerToken and _owner are mutated only inside _ownerLock; _ownerGeneration
    // and _ownerTag only by EmptyCacheLocked (inside the lock).
    private (string AccountId, string SigningAuthorityId, string SigningAuthorityUrl) _owner;
    /// <summary>
    /// The last raw token seen. Comparing it as a string lets SyncOwner skip parsing the identity
    /// when nothing changed.
    /// </summary>
    private string? _ownerToken;
    /// <summary>
    /// Incremented by every empty, starting at 1 after the constructor. Writes and cache-key
    /// results captured under an older generation are discarded.
    /// </summary>
    private long _ownerGeneration;
    /// <summary>
    /// The empty initial value is replaced in the constructor, which always calls EmptyCacheLocked.
    /// </summary>
    private string _ownerTag = "";
    private readonly object _ownerLock = new();
    /// <summary>
    /// Memoized cache encryption key; reset to null on every owner change, so it is fetched again
    /// under the new token.
    /// </summary>
    private KeyResponse? _cacheEncryptionKey;
    /// <summary>
    /// A semaphore rather than a lock because the fetch inside it is awaited; it limits the
    /// fetching of the cache key to one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _cacheKeyLock = new(1, 1);

    /// <summary>
    /// Binds the initial owner from the current token. _cachedIds is still empty here, so the first
    /// EmptyCacheLocked removes nothing and only sets the identity, generation and tag.
    /// </summary>
    public KeyService(ICy4SDK sdk, ICsaSplitEndpointHandler handler, RegionalRetryPolicy? regionalRetry = null, RegionalRetryManager? regionalRetryManager = null)
    {
        _sdk = sdk;
        _handler = handler;
        _regionalRetryExecutor = new RegionalRetryExecutor(regionalRetry);
        _regionalRetryManager = regionalRetryManager ?? new RegionalRetryManager(sdk, regionalRetry);
        lock (_ownerLock)
        {
            _ownerToken = sdk.State?.Token;
            EmptyCacheLocked(JwtValidation.TokenIdentity(_ownerToken));
        }
        if (sdk.State != null)
        {
            // Applies token changes as soon as they happen, not only at the next cache access; the
            // owner snapshot SyncOwner returns is discarded here.
            sdk.State.TokenChanged += () => SyncOwner();
        }
    }

    /// <summary>
    /// Rebinds the cache to the SDK's current token. Returns
    /// the owner snapshot, valid as long as this same call does not rebind.
    /// Early publication (put-time) hands exactly this snapshot to
    /// StoreEntry; late publication (get-time) hands only the generation.
    /// </summary>
    private (long Generation, string Tag) SyncOwner()
    {
        // The token is read outside the lock, and all comparisons and updates happen inside it.
        string? token = _sdk.State?.Token;
        lock (_ownerLock)
        {
            // A new token whose identity triple equals the current owner keeps the cache and only
            // updates _ownerToken; an unchanged token does no work.
            if (token != _ownerToken)
            {
                var identity = JwtValidation.TokenIdentity(token);
                if (identity != _owner) EmptyCacheLocked(identity);
                _ownerToken = token;
            }
            return (_ownerGeneration, _ownerTag);
        }
    }

    /// <summary>
    /// Must be called with _ownerLock held. It removes only ids this instance recorded, so other
    /// Session entries are left alone.
    /// </summary>
    private void EmptyCacheLocked((string? AccountId, string? SigningAuthorityId, string? SigningAuthorityUrl) identity)
    {
        foreach (var storedId in _cachedIds)
        {
            _sdk.StorageService.Session.RemoveItem(storedId);
        }
        _cachedIds.Clear();
        _cacheEncryptionKey = null;
        _owner = identity;
        _ownerGeneration++;
        // The fresh GUID makes the tag differ on every empty, even for the same identity and
        // across SDK instances, so stale entries never match a new tag.
        var material = $"{identity.AccountId}\n{identity.SigningAuthorityId}\n{identity.SigningAuthorityUrl}\n{Guid.NewGuid()}";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
        // SHA-256 gives 64 hex characters; the first 32 (128 bits) are kept and lowercased, so a
        // value looks like "3fa1…c9" followed by ':' and the payload.
        _ownerTag = Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>Entries of this instance currently in Session storage (tag-filtered count).</summary>
    internal int CachedEntryCount()
    {
        // SyncOwner runs first, so a pending token change empties the cache before counting.
        string prefix = SyncOwner().Tag + TagSeparator;
        lock (_ownerLock)
        {
            // An id whose Session value is gone yields null, and "?. == true" turns that into
            // false, so it is not counted.
            return _cachedIds.Count(id => _sdk.StorageService.Session.GetItem(id)?.StartsWith(prefix, StringComparison.Ordinal) == true);
        }
    }

    /// <summary>Publishes one entry (tag + value), only while the owner still matches.</summary>
    private void StoreEntry(string keyId, string value, (long Generation, string Tag) owner)
    {
        // The generation check and the write share the lock with EmptyCacheLocked, so a write
        // started before a token switch cannot land after the cache was emptied. For example, an
        // owner captured at generation 3 whose request finishes after the token moved to
        // generation 4 returns here without writing.
        lock (_ownerLock)
        {
            if (owner.Generation != _ownerGeneration) return;
            _sdk.StorageService.Session.SetItem(keyId, owner.Tag + TagSeparator + value);
            // Recording the id lets the next EmptyCacheLocked remove this entry.
            _cachedIds.Add(keyId);
        }
    }

    /// <summary>
    /// Reads a batch limit from the named claim of the current token; the claim names and fallbacks
    /// are given at each call site.
    /// </summary>
    private int TokenBatchSize(string claim, int fallback)
    {
        return JwtValidation.TokenBatchSize(_sdk.State?.Token, claim, fallback);
    }

    public async Task<CreateKeysResponse> CreateAsync(CreateKeysParams parameters, CancellationToken ct = default)
    {
        RequestValidators.Validate(parameters);
        // The owner is captured before the request, so if the token changes while it is in flight,
        // StoreEntry drops the writes for the created keys.
        var owner = SyncOwner();

        // A null result leaves starts_on or expires_on out of the body.
        var startsOn = DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn);
        var expiresOn = DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn);

        var requestParams = new JsonObject
        {
            ["owner_id"] = parameters.OwnerId,
            ["qty"] = parameters.Qty
        };

        // An empty accounts list is omitted, the same as null.
        if (parameters.Accounts != null && parameters.Accounts.Count > 0)
        {
            requestParams["accounts"] = new JsonArray(parameters.Accounts.Select(a => JsonValue.Create(a)).ToArray());
        }

        if (parameters.Flags != null)
        {
            requestParams["flags"] = PayloadBuilder.ToJsonNode(parameters.Flags);
        }

        if (startsOn.HasValue)
        {
            requestParams["starts_on"] = startsOn.Value;
        }

        if (expiresOn.HasValue)
        {
            requestParams["expires_on"] = expiresOn.Value;
        }

        if (parameters.MaxUses.HasValue)
        {
            requestParams["max_uses"] = parameters.MaxUses.Value;
        }

        if (parameters.Active.HasValue)
        {
            requestParams["active"] = parameters.Active.Value;
        }

        var csaResponse = await _handler.Cy4FetchAsync<CreateKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.CREATE_KEYS, ct);
        var keys = csaResponse.Data;

        // Cache all created keys under the owner captured before the request
        foreach (var key in keys.Results)
        {
            // Keys are cached one at a time because each CacheKeyAsync reads the existing entry
            // for that id and may encrypt before writing.
            await CacheKeyAsync(key, owner, ct).ConfigureAwait(false);
        }

        return keys;
    }

    /// <summary>
    /// Splits a large quantity into sequential CreateAsync calls, each validated and owner-captured
    /// on its own. An exception from any batch ends the loop; earlier batches have already been
    /// sent.
    /// </summary>
    public async Task<CreateKeysResponse> CreateBulkAsync(CreateKeysParams parameters, CancellationToken ct = default)
    {
        RequestValidators.ValidateCreateQty(parameters.Qty);

        int batchSize = TokenBatchSize("max_create_keys", 100);
        // For example, Qty 250 with a batch size of 100 gives Ceiling(2.5) = 3 batches.
        int totalBatches = (int)Math.Ceiling(parameters.Qty / (double)batchSize);
        var allResults = new List<KeyResponse>();
        int totalCount = 0;

        for (int batch = 0; batch < totalBatches; batch++)
        {
            // Continuing the example: batches of 100, 100 and 250 - 200 = 50.
            int batchQty = Math.Min(batchSize, parameters.Qty - (batch * batchSize));
            var batchParams = new CreateKeysParams
            {
                OwnerId = parameters.OwnerId,
                Accounts = parameters.Accounts,
                Qty = batchQty,
                Flags = parameters.Flags,
                StartsOn = parameters.StartsOn,
                ExpiresOn = parameters.ExpiresOn,
                MaxUses = parameters.MaxUses,
                Active = parameters.Active
            };

            var batchResponse = await CreateAsync(batchParams, ct);
            allResults.AddRange(batchResponse.Results);
            // The total is summed from each response's Count, not from the number of collected
            // results.
            totalCount += batchResponse.Count;
        }

        return new CreateKeysResponse
        {
            Count = totalCount,
            Results = allResults
        };
    }

    public async Task<GetKeysResponse> GetKeysByKeyIdsAsync(List<string> keyIds, bool validateHash = false, CancellationToken ct = default)
    {
        // Distinct keeps the first occurrence of each id, so request order is preserved after
        // deduplication.
        var uniqueIds = keyIds.Distinct().ToList();
        int maxKeys = TokenBatchSize("max_get_keys", 50);

        if (uniqueIds.Count <= maxKeys)
        {
            return await GetByKeyIdsCoreAsync(uniqueIds, validateHash, ct);
        }

        var results = new List<KeyResponse>();
        // For example, 120 unique ids with a limit of 50 give chunks of 50, 50 and 20; the results
        // are concatenated in chunk order and Count is recounted.
        foreach (var chunk in uniqueIds.Chunk(maxKeys))
        {
            var partial = await GetByKeyIdsCoreAsync(chunk.ToList(), validateHash, ct);
            results.AddRange(partial.Results);
        }

        return new GetKeysResponse { Count = results.Count, Results = results };
    }

    public async Task<GetKeysResponse> GetKeysByAccountIdAsync(
        string accountId, bool validateHash = false, CancellationToken ct = default)
    {
        var requestParams = new JsonObject
        {
            ["accounts"] = new JsonArray(accountId)
        };

        // The cache is keyed by key id, so account lookups always go to the server, but the
        // returned keys are still cached.
        return await FetchAndCacheKeysAsync(requestParams, validateHash, ct);
    }

    public async Task<GetKeysResponse> GetKeysByAccountIdsAsync(
        List<string> accountIds, bool validateHash = false, CancellationToken ct = default)
    {
        var uniqueIds = accountIds.Distinct().ToList();
        var requestParams = new JsonObject
        {
            ["accounts"] = new JsonArray(uniqueIds.Select(id => JsonValue.Create(id)).ToArray())
        };

        return await FetchAndCacheKeysAsync(requestParams, validateHash, ct);
    }

    public async Task<GetKeyAttributesResponse> GetAttributesByKeyIdsAsync(
        List<string> keyIds, CancellationToken ct = default)
    {
        var uniqueIds = keyIds.Distinct().ToList();
        var requestParams = new JsonObject
        {
            ["key_ids"] = new JsonArray(uniqueIds.Select(id => JsonValue.Create(id)).ToArray())
        };

        // Attribute reads use a plain handler call, with no cache and no regional retry.
        var csaResponse = await _handler.Cy4FetchAsync<GetKeyAttributesResponse, JsonObject>(
            requestParams,
            CsaSplitEndpoints.GET_KEY_ATTRIBUTES,
            ct
        );

        return csaResponse.Data;
    }

    public async Task<GetKeyAttributesResponse> GetAttributesByAccountIdAsync(
        string accountId, CancellationToken ct = default)
    {
        var requestParams = new JsonObject
        {
            ["accounts"] = new JsonArray(accountId)
        };

        var csaResponse = await _handler.Cy4FetchAsync<GetKeyAttributesResponse, JsonObject>(
            requestParams,
            CsaSplitEndpoints.GET_KEY_ATTRIBUTES,
            ct
        );

        return csaResponse.Data;
    }

    public async Task<GetKeyAttributesResponse> GetAttributesByAccountIdsAsync(
        List<string> accountIds, CancellationToken ct = default)
    {
        var uniqueIds = accountIds.Distinct().ToList();
        var requestParams = new JsonObject
        {
            ["accounts"] = new JsonArray(uniqueIds.Select(id => JsonValue.Create(id)).ToArray())
        };

        var csaResponse = await _handler.Cy4FetchAsync<GetKeyAttributesResponse, JsonObject>(
            requestParams,
            CsaSplitEndpoints.GET_KEY_ATTRIBUTES,
            ct
        );

        return csaResponse.Data;
    }

    public async Task UpdateAsync(UpdateKeysParams parameters, CancellationToken ct = default)
    {
        // Unlike delete, restore and purge, key ids are sent here without deduplication. OwnerId
        // is sent only when non-empty, while CreateAsync always sends it.
        RequestValidators.Validate(parameters);

        var startsOn = DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn);
        var expiresOn = DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn);

        var requestParams = new JsonObject
        {
            ["key_ids"] = new JsonArray(parameters.KeyIds.Select(id => JsonValue.Create(id)).ToArray())
        };

        if (!string.IsNullOrEmpty(parameters.OwnerId))
        {
            requestParams["owner_id"] = parameters.OwnerId;
        }

        if (parameters.Accounts != null && parameters.Accounts.Count > 0)
        {
            requestParams["accounts"] = new JsonArray(parameters.Accounts.Select(a => JsonValue.Create(a)).ToArray());
        }

        if (parameters.Access.HasValue)
        {
            requestParams["access"] = parameters.Access.Value;
        }

        if (parameters.Flags != null)
        {
            requestParams["flags"] = PayloadBuilder.ToJsonNode(parameters.Flags);
        }

        if (startsOn.HasValue)
        {
            requestParams["starts_on"] = startsOn.Value;
        }

        if (expiresOn.HasValue)
        {
            requestParams["expires_on"] = expiresOn.Value;
        }

        if (parameters.MaxUses.HasValue)
        {
            requestParams["max_uses"] = parameters.MaxUses.Value;
        }

        if (parameters.Active.HasValue)
        {
            requestParams["active"] = parameters.Active.Value;
        }

        await _handler.Cy4FetchAsync<JsonObject, JsonObject>(requestParams, CsaSplitEndpoints.UPDATE_KEYS, ct);
    }

    /// <summary>
    /// A null list becomes an empty array, so the field is always present in the body; duplicates
    /// keep their first position.
    /// </summary>
    private static JsonArray ToDistinctJsonArray(List<string>? values)
    {
        return new JsonArray((values ?? new List<string>()).Distinct().Select(v => JsonValue.Create(v)).ToArray());
    }

    /// <summary>
    /// Delete, restore and purge only send the request; the Session cache is not touched.
    /// </summary>
    public async Task<DeleteKeysResponse> DeleteAsync(List<string> keyIds, CancellationToken ct = default)
    {
        var requestParams = new JsonObject
        {
            ["key_ids"] = ToDistinctJsonArray(keyIds)
        };

        var csaResponse = await _handler.Cy4FetchAsync<DeleteKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.DELETE_KEYS, ct);
        return csaResponse.Data;
    }

    public async Task<RestoreKeysResponse> RestoreAsync(List<string> keyIds, CancellationToken ct = default)
    {
        var requestParams = new JsonObject
        {
            ["key_ids"] = ToDistinctJsonArray(keyIds)
        };

        var csaResponse = await _handler.Cy4FetchAsync<RestoreKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.RESTORE_KEYS, ct);
        return csaResponse.Data;
    }

    public async Task<PurgeKeysResponse> PurgeAsync(List<string> keyIds, CancellationToken ct = default)
    {
        var requestParams = new JsonObject
        {
            ["key_ids"] = ToDistinctJsonArray(keyIds)
        };

        var csaResponse = await _handler.Cy4FetchAsync<PurgeKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.PURGE_KEYS, ct);
        return csaResponse.Data;
    }

    public async Task<DeletedKeysResponse> GetDeletedAsync(GetDeletedKeysParams parameters, CancellationToken ct = default)
    {
        // Both fields are always sent, as empty arrays when the parameter lists are null.
        var requestParams = new JsonObject
        {
            ["key_ids"] = ToDistinctJsonArray(parameters.KeyIds),
            ["accounts"] = ToDistinctJsonArray(parameters.Accounts)
        };

        var csaResponse = await _handler.Cy4FetchAsync<DeletedKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.GET_DELETED_KEYS, ct);
        return csaResponse.Data;
    }

    public async Task<AccessPathsResponse> GetAccessPathsAsync(GetAccessPathsParams parameters, CancellationToken ct = default)
    {
        // Only non-null filters are added, so the body may be an empty object.
        var requestParams = new JsonObject();
        if (parameters.SubjectAccountId != null)
            requestParams["subject_account_id"] = parameters.SubjectAccountId;
        if (parameters.KeyId != null)
            requestParams["key_id"] = parameters.KeyId;
        if (parameters.TargetAccountId != null)
            requestParams["target_account_id"] = parameters.TargetAccountId;

        var response = await _handler.Cy4FetchAsync<AccessPathsResponse, JsonObject>(requestParams, CsaSplitEndpoints.GET_ACCESS_PATHS, ct);
        return response.Data;
    }

    public async Task<KeyStatsResponse> GetStatsAsync(CancellationToken ct = default)
    {
        var response = await _handler.Cy4FetchAsync<KeyStatsResponse, JsonObject>(new JsonObject(), CsaSplitEndpoints.GET_KEY_STATS, ct);
        return response.Data;
    }

    public async Task<SumKeysResponse> SumKeysAsync(SumKeysParams parameters, CancellationToken ct = default)
    {
        // Checks run in this order: at least one id, at most 10000 ids, then coefficient
        // alignment, then the exponent.
        if (parameters?.KeyIds == null || parameters.KeyIds.Count == 0)
        {
            throw new ValidationException("sum_keys requires at least one key ID.");
        }
        if (parameters.KeyIds.Count > 10000)
        {
            throw new ValidationException("sum_keys supports a maximum of 10000 key IDs per request.");
        }
        if (parameters.Coefficients != null && parameters.Coefficients.Count != parameters.KeyIds.Count)
        {
            throw new ValidationException("coefficients must align with key_ids.");
        }
        // The return value is discarded; the call runs before the body is built, so anything it
        // throws for this exponent stops the request.
        Nle.Modulus(parameters.Exponent);

        var requestParams = new JsonObject
        {
            ["key_ids"] = new JsonArray(parameters.KeyIds.Select(id => (JsonNode)id).ToArray()),
            ["modulus"] = "18446744073709551616"
        };

        if (parameters.Coefficients != null)
        {
            // Coefficients are sent as decimal strings, in the same order as key_ids.
            requestParams["coefficients"] = new JsonArray(parameters.Coefficients.Select(c => (JsonNode)c.ToString()).ToArray());
        }

        var response = await _handler.Cy4FetchAsync<SumKeysResponse, JsonObject>(requestParams, CsaSplitEndpoints.SUM_KEYS, ct);
        return response.Data;
    }

    /// <summary>
    /// Recombines a database NLE SUM with the stream-key SUM and an optional control.
    /// <para>The stream-key SUM is accumulated chunk by chunk: each chunk is summed
    /// remotely and the running total is reduced after every chunk, so it never leaves uint64.</para>
    /// </summary>
    public Task<ulong> NleDecryptAsync(ulong databaseSum, List<string> keyIds, int exponent, CancellationToken ct = default)
        => NleDecryptAsync(databaseSum, keyIds, exponent, default, null, ct);

    /// <inheritdoc />
    public async Task<ulong> NleDecryptAsync(ulong databaseSum, List<string> keyIds, int exponent, NleControl control, List<ulong>? coefficients = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keyIds);
        // Checked here because SumStreamAsync slices the coefficients with the same ranges as the
        // key ids.
        if (coefficients != null && coefficients.Count != keyIds.Count)
        {
            throw new ValidationException("coefficients must align with key_ids.");
        }

        // The key sum and the control sum are awaited one after the other, then combined locally.
        ulong keySum = await SumStreamAsync(keyIds, exponent, coefficients, ct).ConfigureAwait(false);
        ulong controlSum = await ControlSumAsync(control, keyIds.Count, exponent, coefficients, ct).ConfigureAwait(false);
        return Nle.Recover(databaseSum, keySum, controlSum, exponent);
    }

    private async Task<ulong> SumStreamAsync(List<string> keyIds, int exponent, List<ulong>? coefficients, CancellationToken ct)
    {
        ulong total = 0;
        // Chunks of 10000 match the per-request limit in SumKeysAsync; for example, 25000 ids give
        // requests of 10000, 10000 and 5000. An empty list returns 0 without a request.
        for (int start = 0; start < keyIds.Count; start += 10000)
        {
            int count = Math.Min(10000, keyIds.Count - start);
            var response = await SumKeysAsync(new SumKeysParams
            {
                KeyIds = keyIds.GetRange(start, count),
                Exponent = exponent,
                Coefficients = coefficients?.GetRange(start, count)
            }, ct).ConfigureAwait(false);

            // The server sum arrives as a string and is parsed with ulong.Parse; the running total
            // is reduced after each chunk before the next addition.
            total = Nle.Reduce(total + ulong.Parse(response.Sum), exponent);
        }

        return total;
    }

    private async Task<ulong> ControlSumAsync(NleControl control, int rows, int exponent, List<ulong>? coefficients, CancellationToken ct)
    {
        // Control sources are checked in priority order: none, then material, then a given sum,
        // then control key ids summed remotely.
        if (control.IsNone)
        {
            return 0;
        }
        if (control.Material != null)
        {
            // With coefficients, the constant is weighted per row; without them, the row count is
            // passed as qty.
            return coefficients != null
                ? Nle.ControlSumConstant(control.Material, exponent, coefficients: coefficients)
                : Nle.ControlSumConstant(control.Material, exponent, qty: rows);
        }
        if (control.Sum != null)
        {
            return Nle.Reduce(control.Sum.Value, exponent);
        }

        // Control key ids are summed with the same coefficients, so they need one id per data row.
        if (control.KeyIds.Count != rows)
        {
            throw new ValidationException(
                $"NLE control key ids ({control.KeyIds.Count}) must align with key_ids ({rows}): one control key per row");
        }

        return await SumStreamAsync(control.KeyIds.ToList(), exponent, coefficients, ct).ConfigureAwait(false);
    }

    private async Task<GetKeysResponse> GetByKeyIdsCoreAsync(List<string> keyIds, bool validateHash, CancellationToken ct)
    {
        var cachedKeyMap = new Dictionary<string, List<KeyResponse>>();
        var keyIdsToFetch = new List<string>();

        foreach (var keyId in keyIds)
        {
            // The cache encryption key's own id is never read from the cache; CacheKeyAsync never
            // stores it, so it is always fetched.
            string? stored = keyId == _sdk.KeyCacheEncryptionKeyId ? null : await ReadCacheEntryAsync(keyId, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(stored))
            {
                if (PayloadBuilder.Deserialize<List<KeyResponse>>(stored) is { } keys)
                {
                    cachedKeyMap[keyId] = keys;
                }
            }
            else
            {
                keyIdsToFetch.Add(keyId);
            }
        }

        // Every id was served from the cache, so no request is made and results follow the order
        // of keyIds.
        if (keyIdsToFetch.Count == 0)
        {
            var cached = keyIds.SelectMany(id => cachedKeyMap.TryGetValue(id, out var k) ? k : Enumerable.Empty<KeyResponse>()).ToList();
            return new GetKeysResponse { Count = cached.Count, Results = cached };
        }

        var fetchParams = new JsonObject
        {
            ["key_ids"] = new JsonArray(keyIdsToFetch.Select(id => JsonValue.Create(id)).ToArray())
        };

        var fetchedResponse = await FetchAndCacheKeysAsync(fetchParams, validateHash, ct);

        // Nothing was cached, so the server's result order is returned unchanged.
        if (cachedKeyMap.Count == 0)
        {
            return fetchedResponse;
        }

        // Merge fetched results with cached ones, maintaining the original request order
        var fetchedLookup = (fetchedResponse.Results ?? Enumerable.Empty<KeyResponse>()).ToLookup(k => k.Id);
        // Per id, cached keys come before fetched ones, and an id can have several keys. For
        // example, with ids [a, b], a cached and b fetched, the result is a's cached keys followed
        // by b's fetched keys.
        var allKeys = keyIds.SelectMany(id =>
            (cachedKeyMap.TryGetValue(id, out var cachedKeys)
                ? cachedKeys
                : Enumerable.Empty<KeyResponse>()
            ).Concat(fetchedLookup[id])
        ).ToList();

        return new GetKeysResponse { Count = allKeys.Count, Results = allKeys };
    }

    private async Task<GetKeysResponse> FetchAndCacheKeysAsync(
        JsonObject requestParams, bool validateHash, CancellationToken ct)
    {
        // The owner is captured before any network work so that caching at the end is tied to the
        // token at the start.
        var owner = SyncOwner();
        await _regionalRetryManager.SyncToCurrentTokenAsync().ConfigureAwait(false);
        // Captured once and passed to every Record call below, so each one is tied to the manager
        // state read here.
        long regionalGeneration = _regionalRetryManager.Generation;
        var execution = await _regionalRetryExecutor.ExecuteAsync(
            _regionalRetryManager.PinnedRegion,
            () => _regionalRetryManager.RetryRegions(),
            async (route, attemptCt) =>
            {
                try
                {
                    // A route without a region goes to the default endpoint, with its timeout when
                    // one is set; a regional route uses the regional URL and must carry a timeout.
                    var result = route.Region == null
                        ? route.Timeout == null
                            ? await _handler.Cy4FetchAsync<GetKeysResponse, JsonObject>(
                                requestParams,
                                CsaSplitEndpoints.GET_KEYS,
                                attemptCt
                            ).ConfigureAwait(false)
                            : await _handler.Cy4FetchAsync<GetKeysResponse, JsonObject>(
                                requestParams,
                                CsaSplitEndpoints.GET_KEYS,
                                route.Timeout.Value,
                                attemptCt
                            ).ConfigureAwait(false)
                        : await _handler.Cy4FetchRegionalAsync<GetKeysResponse, JsonObject>(
                            requestParams,
                            CsaSplitEndpoints.GET_KEYS,
                            UrlBuilder.GetRegionalApiEndpoint(_sdk.Config.ApiEndpoint, route.Region),
                            route.Timeout!.Value,
                            attemptCt
                        ).ConfigureAwait(false);
                    // Only default-route attempts record the region the server reported, both on
                    // success and on CSA or transport failure.
                    if (route.Region == null)
                    {
                        await _regionalRetryManager.RecordDefaultRegionAsync(result.CsaRegion, regionalGeneration).ConfigureAwait(false);
                    }
                    return result;
                }
                catch (CsaException error) when (route.Region == null)
                {
                    await _regionalRetryManager.RecordDefaultRegionAsync(error.CsaRegion, regionalGeneration).ConfigureAwait(false);
                    // Rethrowing keeps the original exception, so the executor's retry predicate
                    // still sees its type.
                    throw;
                }
                catch (TransportException error) when (route.Region == null)
                {
                    await _regionalRetryManager.RecordDefaultRegionAsync(error.CsaRegion, regionalGeneration).ConfigureAwait(false);
                    throw;
                }
            },
            error => IsRegionalRetryable(error, ct),
            ct
        ).ConfigureAwait(false);
        // A retry that succeeded in another region is recorded along with the generation captured
        // before the request.
        if (execution.WinningRegion != null)
        {
            await _regionalRetryManager.RecordWinAsync(execution.WinningRegion, regionalGeneration).ConfigureAwait(false);
        }
        var keysResponse = execution.Value.Data;

        // Validate hashes if requested
        if (validateHash && keysResponse.Results?.Count > 0)
        {
            foreach (var keyResult in keysResponse.Results)
            {
                // Validation runs over the whole response before any caching, so one failing key
                // throws and nothing from this response is cached.
                if (!ValidateKeyHash(keyResult))
                {
                    throw new ValidationException($"Hash validation failed for key {keyResult.Id}");
                }
            }
        }

        // Cache all fetched keys under the owner captured before the request
        if (keysResponse.Results != null)
        {
            foreach (var key in keysResponse.Results)
            {
                await CacheKeyAsync(key, owner, ct).ConfigureAwait(false);
            }
        }

        return keysResponse;
    }

    private static bool IsRegionalRetryable(Exception error, CancellationToken ct)
    {
        // A CSA error is retried only on status 408; transport and HttpRequestException errors are
        // always retried. A cancellation is retried only when it did not come from the caller's
        // token, such as an attempt-level token.
        return (error is CsaException csaError
                ? csaError.StatusCode == 408
                : error is TransportException or HttpRequestException) ||
            (error is OperationCanceledException && !ct.IsCancellationRequested);
    }

    /// <summary>
    /// Resolves the cache encryption key without a network call while a
    /// cached copy is held. The cached copy is set only under _cacheKeyLock,
    /// and only if the owner generation captured before the fetch is still
    /// current. Any SDK failure yields null.
    /// </summary>
    private async Task<KeyResponse?> ResolveCacheKeyAsync(CancellationToken ct)
    {
        string? cacheKeyId = _sdk.KeyCacheEncryptionKeyId;
        if (string.IsNullOrEmpty(cacheKeyId))
        {
            return null;
        }
        // Fast path outside the semaphore; the same check is repeated inside it, because another
        // caller may have filled the key while this one waited.
        if (_cacheEncryptionKey != null)
        {
            return _cacheEncryptionKey;
        }

        // WaitAsync stays outside the try, so a cancelled wait does not release a semaphore it
        // never acquired.
        await _cacheKeyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cacheEncryptionKey != null)
            {
                return _cacheEncryptionKey;
            }
            // The generation is taken before the fetch, so a key fetched under a token that
            // changed mid-request is returned to this caller but not memoized.
            long generation = SyncOwner().Generation;
            var requestParams = new JsonObject
            {
                ["key_ids"] = new JsonArray(JsonValue.Create(cacheKeyId)!)
            };
            var csaResponse = await _handler.Cy4FetchAsync<GetKeysResponse, JsonObject>(
                requestParams,
                CsaSplitEndpoints.GET_KEYS,
                ct
            ).ConfigureAwait(false);
            // If the response lacks this id, key is null, so the next call fetches again.
            var key = csaResponse.Data?.Results?.FirstOrDefault(k => k.Id == cacheKeyId);
            lock (_ownerLock)
            {
                if (generation == _ownerGeneration)
                {
                    _cacheEncryptionKey = key;
                }
            }
            return key;
        }
        catch (Cy4Exception)
        {
            // Only SDK exceptions become null; others, such as cancellation, propagate.
            return null;
        }
        finally
        {
            _cacheKeyLock.Release();
        }
    }

    /// <summary>
    /// Reads one cache entry, returning its plaintext beneath the owner tag.
    /// The tag check precedes any decryption; a failed decryption yields null
    /// and the caller falls back to fetching the key.
    /// </summary>
    internal async Task<string?> ReadCacheEntryAsync(string keyId, CancellationToken ct)
    {
        // SyncOwner runs first, so a token change is applied before the tag comparison.
        string tag = SyncOwner().Tag + TagSeparator;
        string? stored = _sdk.StorageService.Session.GetItem(keyId);
        if (string.IsNullOrEmpty(stored))
        {
            return null;
        }
        // A value under another tag came from an older owner or from outside this instance, so it
        // is removed and treated as a miss.
        if (!stored.StartsWith(tag, StringComparison.Ordinal))
        {
            _sdk.StorageService.Session.RemoveItem(keyId);
            return null;
        }
        // Strips the tag and separator; for example, "<32 hex>:payload" becomes "payload".
        stored = stored[tag.Length..];
        // Without a cache encryption key id, entries are stored as plaintext JSON.
        if (string.IsNullOrEmpty(_sdk.KeyCacheEncryptionKeyId))
        {
            return stored;
        }
        // If the cache key cannot be resolved, the entry is treated as a miss rather than returned
        // as ciphertext.
        if (await ResolveCacheKeyAsync(ct).ConfigureAwait(false) == null)
        {
            return null;
        }
        try
        {
            // Uses the same diversify function as the encryption in CacheKeyAsync.
            return await _sdk.Crypto.DecryptValueAsync(stored, new DecryptValueParams
            {
                DiversifyFn = KeyCacheCrypto.Diversify
            }, ct).ConfigureAwait(false);
        }
        catch (Cy4Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes under the owner captured by the caller, not the current one, so StoreEntry's
    /// generation check drops the write if the token changed meanwhile.
    /// </summary>
    private async Task CacheKeyAsync(KeyResponse key, (long Generation, string Tag) owner, CancellationToken ct)
    {
        string? cacheKeyId = _sdk.KeyCacheEncryptionKeyId;
        // The cache encryption key itself is never cached.
        if (!string.IsNullOrEmpty(cacheKeyId) && cacheKeyId == key.Id)
        {
            return;
        }

        string? stored = await ReadCacheEntryAsync(key.Id, ct).ConfigureAwait(false);
        // An entry that is missing, under the wrong tag or not decryptable reads as null, so a new
        // list is started and overwrites it.
        var existing = string.IsNullOrEmpty(stored)
            ? new List<KeyResponse>()
            : PayloadBuilder.Deserialize<List<KeyResponse>>(stored) ?? new List<KeyResponse>();

        // Keys are deduplicated by hash within one id. For example, if the entry holds a key with
        // hash h1, a key with h1 writes nothing, while one with h2 writes a two-element list.
        if (existing.All(k => k.Hash != key.Hash))
        {
            existing.Add(key);

            string plaintext = PayloadBuilder.Serialize(existing);
            if (string.IsNullOrEmpty(cacheKeyId))
            {
                StoreEntry(key.Id, plaintext, owner);
                return;
            }
            // Without a resolvable cache key the entry is skipped, so plaintext is never stored
            // while an encryption key id is configured.
            if (await ResolveCacheKeyAsync(ct).ConfigureAwait(false) == null)
            {
                return;
            }
            try
            {
                string ciphertext = await _sdk.Crypto.EncryptValueAsync(plaintext, new EncryptValueParams
                {
                    KeyId = cacheKeyId,
                    Security = Priravik.SDK.Core.Constants.SecurityLevel.High,
                    Protection = Priravik.SDK.Core.Constants.ProtectionLevel.Standard,
                    Encoding = Priravik.SDK.Core.Constants.EncodingType.None,
                    Nomadic = true,
                    IncludeChecksum = true,
                    DiversifyFn = KeyCacheCrypto.Diversify
                }, ct).ConfigureAwait(false);
                StoreEntry(key.Id, ciphertext, owner);
            }
            catch (Cy4Exception)
            {
                return;
            }
        }
    }

    private bool ValidateKeyHash(KeyResponse keyResult)
    {
        // Missing data throws instead of returning false, so the caller's generic hash failure
        // message is not used for this case.
        if (string.IsNullOrEmpty(keyResult.Hash) || string.IsNullOrEmpty(keyResult.Key))
        {
            throw new ValidationException("Missing hash or key data for validation");
        }

        return HashGenerators.VerifyKeyHash(keyResult.Key, keyResult.Hash);
    }

    public void EvictCachedKeys(IEnumerable<string> keyIds)
    {
        // Runs under the owner lock, so it does not interleave with StoreEntry or an empty. It
        // removes the Session item even for ids this instance never recorded. Generation and tag
        // stay the same.
        lock (_ownerLock)
        {
            foreach (var keyId in keyIds)
            {
                _sdk.StorageService.Session.RemoveItem(keyId);
                _cachedIds.Remove(keyId);
            }
        }
    }
}
