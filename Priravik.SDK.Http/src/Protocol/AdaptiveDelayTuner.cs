/*
 * Keeps a per-operation wait in milliseconds, created on first use from the constructor values and
 * shared by all callers through a concurrent dictionary. Callers read the wait with Get and then
 * report the outcome. Each success shortens the wait by the current step until the operation
 * settles. An early poll rolls back to the last wait that worked and halves the step, and a hard
 * failure restores the starting values. Every read and update of an operation's state happens
 * under a lock on that state object.
 */
using System.Collections.Concurrent;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Http.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Self-tunes the wait before polling for a response, per operation.
/// </summary>
internal sealed class AdaptiveDelayTuner
{
    public const string OpToken = "get_api_token";
    public const string OpGetKeys = "get_keys";
    public const string OpCreateKeys = "create_keys";

    private const int DefaultInitialMs = 30;
    private const int DefaultStepMs = 50;
    private const int DefaultSettleMs = 15;

    /// <summary>
    /// IsResendSafe answers true only for names in this set; ordinal comparison means the case must
    /// match exactly.
    /// </summary>
    private static readonly HashSet<string> ResendSafe = new(StringComparer.Ordinal)
    {
        OpToken, OpGetKeys, "get_key_attributes", "get_accounts",
        "get_account_tree", "get_shared_accounts", "get_shared_orgs",
        "get_organization", "get_usage_data", "get_request_log"
    };

    /// <summary>
    /// Only operations in this set have their wait multiplied by the quantity passed to Get.
    /// </summary>
    private static readonly HashSet<string> QtyScaled = new(StringComparer.Ordinal)
    {
        OpCreateKeys
    };

    private readonly int _initialMs;
    private readonly int _initialStepMs;
    private readonly int _settleStepMs;
    private readonly ConcurrentDictionary<string, OpState> _ops = new(StringComparer.Ordinal);

    public AdaptiveDelayTuner(int? initialMs = null, int? stepMs = null, int? settleStepMs = null)
    {
        // Null, zero or negative arguments fall back to the defaults, so every field starts
        // positive.
        _initialMs = initialMs is > 0 ? initialMs.Value : DefaultInitialMs;
        _initialStepMs = stepMs is > 0 ? stepMs.Value : DefaultStepMs;
        _settleStepMs = settleStepMs is > 0 ? settleStepMs.Value : DefaultSettleMs;
    }

    public static bool IsResendSafe(string op) => ResendSafe.Contains(op);

    /// <summary>
    /// An early poll is recognized only by status 404 together with that text, matched
    /// case-insensitively; a null message counts as not early.
    /// </summary>
    public static bool IsEarlyPoll(CsaException ex) =>
        ex.StatusCode == 404 && (ex.Message?.Contains("response not found", StringComparison.OrdinalIgnoreCase) ?? false);

    private sealed class OpState
    {
        public int Current;
        public int LastGood;
        public int Step;
        public bool Settled;
    }

    private OpState GetState(string op) => _ops.GetOrAdd(op, _ => new OpState
    {
        Current = _initialMs,
        LastGood = _initialMs,
        Step = _initialStepMs
    });

    public int Get(string op, int qty = 1)
    {
        var st = GetState(op);
        int ms;
        lock (st) { ms = st.Current; }
        if (qty > 1 && QtyScaled.Contains(op))
        {
            // The multiplication is done in long and clamped to int.MaxValue; for example, a 30 ms
            // create_keys wait with qty 4 returns 120.
            long scaled = (long)ms * qty;
            return scaled > int.MaxValue ? int.MaxValue : (int)scaled;
        }
        return ms;
    }

    public void ReportSuccess(string op)
    {
        var st = GetState(op);
        lock (st)
        {
            // LastGood is recorded before the settled check, so it follows the latest successful
            // wait even after tuning stops.
            st.LastGood = st.Current;
            if (st.Settled) return;
            int next = st.Current - st.Step;
            // With the defaults, Current 30 minus Step 50 would be negative, so the wait clamps to
            // 0.
            st.Current = next > 0 ? next : 0;
        }
    }

    public void ReportEarlyPoll(string op)
    {
        var st = GetState(op);
        lock (st)
        {
            st.Current = st.LastGood;
            // Integer halving with the defaults goes 50 to 25, which stays unsettled, then to 12,
            // which is below 15 and settles.
            st.Step /= 2;
            if (st.Step < _settleStepMs) st.Settled = true;
        }
    }

    public void ReportHardFailure(string op)
    {
        var st = GetState(op);
        lock (st)
        {
            st.Current = _initialMs;
            st.LastGood = _initialMs;
            st.Step = _initialStepMs;
            st.Settled = false;
        }
    }
}
