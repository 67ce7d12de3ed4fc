using System.Runtime.ExceptionServices;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>Where one attempt goes: a region (null for the default endpoint) and its timeout (null for the handler's own).</summary>
internal readonly record struct RegionalRoute(string? Region, TimeSpan? Timeout);

/// <summary>The value of the attempt that succeeded and its region; null for the default endpoint.</summary>
internal sealed record RegionalRetryResult<T>(T Value, string? WinningRegion);

/// <summary>
/// Runs an operation on its first route, then, on an error the caller deems retryable, on each
/// retry region in turn.
/// </summary>
internal sealed class RegionalRetryExecutor
{
    /// <summary>A regional attempt without a policy timeout gets this one.</summary>
    internal static readonly TimeSpan DefaultRegionalTimeout = TimeSpan.FromSeconds(8);

    private readonly RegionalRetryPolicy _policy;

    public RegionalRetryExecutor(RegionalRetryPolicy? policy = null)
    {
        _policy = policy ?? new RegionalRetryPolicy();
    }

    /// <summary>
    /// The first route is the pinned region, or the default endpoint when none is pinned. The retry
    /// regions are read only after it fails, so what that failure recorded can shape them. When
    /// every route fails, the last error is rethrown.
    /// </summary>
    public async Task<RegionalRetryResult<T>> ExecuteAsync<T>(
        string? pinnedRegion,
        Func<IEnumerable<string>> regions,
        Func<RegionalRoute, CancellationToken, Task<T>> attempt,
        Func<Exception, bool> isRetryable,
        CancellationToken ct = default)
    {
        var regionalTimeout = _policy.AttemptTimeout ?? DefaultRegionalTimeout;
        try
        {
            var first = new RegionalRoute(pinnedRegion, pinnedRegion == null ? _policy.AttemptTimeout : regionalTimeout);
            return new(await attempt(first, ct).ConfigureAwait(false), pinnedRegion);
        }
        catch (Exception firstError) when (isRetryable(firstError))
        {
            var failure = ExceptionDispatchInfo.Capture(firstError);
            foreach (var region in regions())
            {
                try
                {
                    return new(await attempt(new RegionalRoute(region, regionalTimeout), ct).ConfigureAwait(false), region);
                }
                catch (Exception error) when (isRetryable(error))
                {
                    failure = ExceptionDispatchInfo.Capture(error);
                }
            }
            failure.Throw();
            throw;
        }
    }
}
