using System.Security.Cryptography;
using System.Text;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// The regional retry state shared by the token and key calls: the region the default endpoint
/// answers from and the region pinned by the last failover win. The state belongs to one token; it
/// is kept in Persistent storage with that token's fingerprint, and every change of token state
/// starts a new <see cref="Generation"/>, so records made under an older one are dropped.
/// </summary>
internal sealed class RegionalRetryManager
{
    private const string StorageKey = "PRIRAVIK_regional_retry_state";

    private readonly ICy4SDK _sdk;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private PersistedRegionalRetryState _state = new();
    private string? _boundToken;
    private long _generation;

    public RegionalRetryManager(ICy4SDK sdk, RegionalRetryPolicy? policy = null)
    {
        _sdk = sdk;
        Policy = policy ?? new RegionalRetryPolicy();
    }

    public RegionalRetryPolicy Policy { get; }

    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>The region a call goes to first; null for the default endpoint.</summary>
    public string? PinnedRegion => _state.PinnedRegion;

    /// <summary>
    /// Binds to the SDK's current token: the stored state is adopted when it was learned under
    /// this token, and a fresh state is started otherwise.
    /// </summary>
    public async Task SyncToCurrentTokenAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var token = _sdk.State.Token;
            if (token == _boundToken) return;
            var hash = Fingerprint(token);
            var stored = _sdk.StorageService.Persistent.GetItem(StorageKey) is { } json
                ? PayloadBuilder.Deserialize<PersistedRegionalRetryState>(json)
                : null;
            Bind(token, hash != null && stored?.TokenHash == hash ? stored : new PersistedRegionalRetryState { TokenHash = hash });
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Records the region the default endpoint answered from, success or failure.</summary>
    public Task RecordDefaultRegionAsync(string? region, long generation, CancellationToken ct = default)
        => UpdateAsync(region, generation, (state, r) => state.DefaultRegion = r, ct);

    /// <summary>Pins the region that won a failover, so later calls go there first.</summary>
    public Task RecordWinAsync(string? region, long generation, CancellationToken ct = default)
        => UpdateAsync(region, generation, (state, r) => state.PinnedRegion = r, ct);

    /// <summary>
    /// Regions a token call tries after the default endpoint fails: every policy region but the one
    /// the default endpoint answers from. The pinned region is included, since the token call
    /// does not start there.
    /// </summary>
    public IReadOnlyList<string> ProbeRetryRegions()
        => Policy.Regions.Where(r => r != _state.DefaultRegion).ToList();

    /// <summary>Regions a call tries after its first route fails: neither the pinned nor the default one.</summary>
    public IReadOnlyList<string> RetryRegions()
        => Policy.Regions.Where(r => r != _state.DefaultRegion && r != _state.PinnedRegion).ToList();

    /// <summary>
    /// Starts the state of a new token, pinned to the region that issued it (null for the default
    /// endpoint). The default endpoint's region is kept: it describes the endpoint, not the token.
    /// </summary>
    public async Task ReplaceTokenAsync(string token, string? winningRegion, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Bind(token, new PersistedRegionalRetryState
            {
                TokenHash = Fingerprint(token),
                DefaultRegion = _state.DefaultRegion,
                PinnedRegion = winningRegion,
            });
            Save();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Drops the state along with the token (a new activation).</summary>
    public async Task ClearTokenAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Bind(_sdk.State.Token, new PersistedRegionalRetryState());
            if (_sdk.StorageService.Policy.AutoSave)
            {
                _sdk.StorageService.Persistent.RemoveItem(StorageKey);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task UpdateAsync(string? region, long generation, Action<PersistedRegionalRetryState, string> update, CancellationToken ct)
    {
        if (region == null) return;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A record from a run that began under an older token state says nothing about this one.
            if (generation != _generation) return;
            update(_state, region);
            Save();
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Bind(string? token, PersistedRegionalRetryState state)
    {
        _state = state;
        _boundToken = token;
        Interlocked.Increment(ref _generation);
    }

    private void Save()
    {
        // Like the other session writes, the state reaches storage only when AutoSave is on.
        if (_sdk.StorageService.Policy.AutoSave)
        {
            _sdk.StorageService.Persistent.SetItem(StorageKey, PayloadBuilder.Serialize(_state));
        }
    }

    /// <summary>The state names its token by hash, so storage never holds a second copy of it.</summary>
    private static string? Fingerprint(string? token)
        => string.IsNullOrEmpty(token) ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
