/*
 * Turns an organization's rule set and an account's rule set into one effective RuleSet.
 * ResolveScheduledRuleSets first picks each side's current rule set: the scheduled entry with the
 * latest start not after asOf, else the immediate rules, else an empty set. It then hands both to
 * ResolveRuleSets. That method resolves the rate, time, geo, IP and govern-limit categories
 * independently, each by the same precedence: an org lock or a missing account block keeps the org
 * values, and otherwise the account's resolution strategy chooses between replacing and merging.
 * The class holds no state, and each call builds new result objects, though arrays and
 * dictionaries inside them may be the input instances themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Priravik.SDK.Core.Models.Rules;

namespace Priravik.SDK.Core.Rules;

internal static class RulesResolver
{
    /// <summary>
    /// Filled in whenever neither the chosen block nor, in Extend mode, the org block gives an
    /// Action, so every category in a resolved RuleSet carries a concrete action.
    /// </summary>
    private const ViolationAction DefaultAction = ViolationAction.Deactivate;

    /// <summary>
    /// Resolve org and account rules into a final RuleSet per precedence:
    /// - If org sets a category to Lock=true, or account has no block -> org is used for that category.
    /// - Else if both exist and account sets resolve... -> combine accordingly (replace / extend); otherwise the category is omitted.
    /// - Else if only account contains category block -> use single-entity mode from account.
    /// - Else -> omit category (undefined).
    /// </summary>
    public static RuleSet ResolveRuleSets(RuleSetForOrg org, RuleSetForAccount account)
    {
        // Both arguments must be non-null, since their properties are read directly. A category
        // that resolves to null stays unset in the result, meaning no rule of that kind applies.
        return new RuleSet
        {
            Rate = ResolveRateLimits(org.Rate, account.Rate),
            Time = ResolveTimeRules(org.Time, account.Time),
            Geo = ResolveGeoRules(org.Geo, account.Geo),
            Ip = ResolveIpRules(org.Ip, account.Ip),
            GovernLimits = ResolveGovernLimits(org.GovernLimits, account.GovernLimits),
        };
    }

    /// <summary>
    /// If schedule exists, search for latest Start <= asOf; default asOf = DateTime.UtcNow.
    /// If schedule not present or no scheduled entry <= asOf, fall back to immediate rules (which may be empty).
    /// Returns the concrete RuleSet* objects.
    /// </summary>
    public static RuleSet ResolveScheduledRuleSets(RootRulesForOrg org, RootRulesForAccount account, DateTime? asOf = null)
    {

        // With asOf null, each of these two calls reads DateTime.UtcNow on its own, so the two
        // sides are taken at slightly different instants; pass asOf to resolve both at one moment.
        var orgRuleSet = GetCurrentOrgRules(org, asOf);
        var accountRuleSet = GetCurrentAccountRules(account, asOf);

        return ResolveRuleSets(orgRuleSet, accountRuleSet);
    }

    public static RuleSetForOrg GetCurrentOrgRules(RootRulesForOrg rootRules, DateTime? asOf = null)
    {
        // Precondition: when IsScheduled is true, ScheduledRules must be set, or the Length check
        // in GetCurrentRulesFromSchedule dereferences null.
        if (rootRules.IsScheduled)
        {
            var scheduled = GetCurrentRulesFromSchedule(rootRules.ScheduledRules!, asOf ?? DateTime.UtcNow);
            // The empty fallback also covers a chosen schedule entry whose Rules is null, so
            // callers never receive null.
            return scheduled ?? new RuleSetForOrg(); // fallback to empty if none applicable
        }
        else
        {
            // Immediate rules ignore asOf entirely; they apply whatever the time.
            return rootRules.ImmediateRules ?? new RuleSetForOrg(); // fallback to empty if not set
        }
    }

    /// <summary>
    /// Mirrors GetCurrentOrgRules for the account side, with the same precondition on
    /// ScheduledRules.
    /// </summary>
    public static RuleSetForAccount GetCurrentAccountRules(RootRulesForAccount rootRules, DateTime? asOf = null)
    {
        if (rootRules.IsScheduled)
        {
            var scheduled = GetCurrentRulesFromSchedule(rootRules.ScheduledRules!, asOf ?? DateTime.UtcNow);
            return scheduled ?? new RuleSetForAccount(); // fallback to empty if none applicable
        }
        else
        {
            return rootRules.ImmediateRules ?? new RuleSetForAccount(); // fallback to empty if not set
        }
    }

    /// <summary>
    /// DateTime comparison ignores Kind and compares ticks, so asOf should be UTC to line up with
    /// the UTC-adjusted Start values.
    /// </summary>
    private static RuleSetForOrg? GetCurrentRulesFromSchedule(ScheduledRuleSetForOrg[] schedule, DateTime asOf)
    {
        // An empty schedule is treated like one with no started entries: the caller falls back to
        // an empty rule set.
        if (schedule.Length == 0)
            return null;

        // Start is parsed with DateTime.Parse on every comparison, so a Start that does not parse
        // throws here and aborts the whole resolution. A Start with a zone or offset is read as
        // UTC, the clock asOf defaults to.
        var activeSchedules = schedule.Where(s => DateTime.Parse(s.Start, null, DateTimeStyles.AdjustToUniversal) <= asOf).ToList();
        // Every entry starts after asOf, so nothing is in force yet.
        if (activeSchedules.Count == 0)
            return null;

        // For example, with entries starting at 08:00 and 12:00 and asOf at 10:00, only the 08:00
        // entry passes the filter and is returned. OrderByDescending is stable, so among entries
        // with equal Start the one earlier in the array wins.
        var latest = activeSchedules.OrderByDescending(s => DateTime.Parse(s.Start, null, DateTimeStyles.AdjustToUniversal)).First();
        return latest.Rules;
    }

    /// <summary>
    /// Same selection as the org overload, applied to account schedule entries.
    /// </summary>
    private static RuleSetForAccount? GetCurrentRulesFromSchedule(ScheduledRuleSetForAccount[] schedule, DateTime asOf)
    {
        if (schedule.Length == 0)
            return null;

        var activeSchedules = schedule.Where(s => DateTime.Parse(s.Start, null, DateTimeStyles.AdjustToUniversal) <= asOf).ToList();
        if (activeSchedules.Count == 0)
            return null;

        var latest = activeSchedules.OrderByDescending(s => DateTime.Parse(s.Start, null, DateTimeStyles.AdjustToUniversal)).First();
        return latest.Rules;
    }

    #region Per-category resolution

    /// <summary>
    /// Field values are taken as they stand, and null limits stay null. For example, in Extend mode
    /// an org with GetKeysPerMinute 10 and GetKeysPerDay 500, plus an account with GetKeysPerMinute
    /// 5, gives 5 per minute and 500 per day.
    /// </summary>
    private static AccessRateRules? ResolveRateLimits(AccessRateRulesForOrg? org, AccessRateRulesForAccount? account)
    {
        if (org != null)
        {
            // A locked org block wins even when the account has its own block; the account's
            // Resolve is then not read.
            if (org.Lock == true || account == null)
            {
                return new AccessRateRules
                {
                    Action = org.Action ?? DefaultAction,
                    GetKeysPerMinute = org.GetKeysPerMinute,
                    GetKeysPerHour = org.GetKeysPerHour,
                    GetKeysPerDay = org.GetKeysPerDay,
                    ApiCallsPerMinute = org.ApiCallsPerMinute,
                    ApiCallsPerHour = org.ApiCallsPerHour,
                    ApiCallsPerDay = org.ApiCallsPerDay
                };
            }

            // Replace discards the org values completely, including its Action: a missing account
            // Action falls to DefaultAction, not to the org's.
            if (account.Resolve == ResolutionStrategy.Replace)
            {
                return new AccessRateRules
                {
                    Action = account.Action ?? DefaultAction,
                    GetKeysPerMinute = account.GetKeysPerMinute,
                    GetKeysPerHour = account.GetKeysPerHour,
                    GetKeysPerDay = account.GetKeysPerDay,
                    ApiCallsPerMinute = account.ApiCallsPerMinute,
                    ApiCallsPerHour = account.ApiCallsPerHour,
                    ApiCallsPerDay = account.ApiCallsPerDay
                };
            }
            else if (account.Resolve == ResolutionStrategy.Extend)
            {
                // Each account limit overrides the org limit of the same period only when it is
                // non-null, so the account can tighten or loosen single periods and inherit the
                // rest.
                return new AccessRateRules
                {
                    Action = account.Action ?? org?.Action ?? DefaultAction,
                    GetKeysPerMinute = account.GetKeysPerMinute ?? org?.GetKeysPerMinute,
                    GetKeysPerHour = account.GetKeysPerHour ?? org?.GetKeysPerHour,
                    GetKeysPerDay = account.GetKeysPerDay ?? org?.GetKeysPerDay,
                    ApiCallsPerMinute = account.ApiCallsPerMinute ?? org?.ApiCallsPerMinute,
                    ApiCallsPerHour = account.ApiCallsPerHour ?? org?.ApiCallsPerHour,
                    ApiCallsPerDay = account.ApiCallsPerDay ?? org?.ApiCallsPerDay
                };
            }

            // Any Resolve value other than Replace or Extend drops the category entirely, so
            // neither side's limits apply.
            return null;
        }

        // With no org block there is nothing to combine with, so the account block is used alone,
        // whatever its Resolve value.
        if (account != null)
        {
            return new AccessRateRules
            {
                Action = account.Action ?? DefaultAction,
                GetKeysPerMinute = account.GetKeysPerMinute,
                GetKeysPerHour = account.GetKeysPerHour,
                GetKeysPerDay = account.GetKeysPerDay,
                ApiCallsPerMinute = account.ApiCallsPerMinute,
                ApiCallsPerHour = account.ApiCallsPerHour,
                ApiCallsPerDay = account.ApiCallsPerDay
            };
        }

        return null;
    }

    /// <summary>
    /// Same precedence as the rate limits. Extend here concatenates the Allow and Deny lists
    /// instead of choosing per field.
    /// </summary>
    private static AccessTimeRules? ResolveTimeRules(AccessTimeRulesForOrg? org, AccessTimeRulesForAccount? account)
    {
        if (org != null)
        {
            if (org.Lock == true || account == null)
            {
                return new AccessTimeRules
                {
                    Action = org.Action ?? DefaultAction,
                    Allow = org.Allow,
                    Deny = org.Deny
                };
            }

            if (account.Resolve == ResolutionStrategy.Replace)
            {
                return new AccessTimeRules
                {
                    Action = account.Action ?? DefaultAction,
                    Allow = account.Allow,
                    Deny = account.Deny
                };
            }
            else if (account.Resolve == ResolutionStrategy.Extend)
            {
                // The org entries come first, then the account's. Duplicates are kept, and a list
                // missing on one side is taken from the other.
                return new AccessTimeRules
                {
                    Action = account.Action ?? org?.Action ?? DefaultAction,
                    Allow = MergeArrays(org?.Allow, account.Allow),
                    Deny = MergeArrays(org?.Deny, account.Deny)
                };
            }

            return null;
        }

        if (account != null)
        {
            return new AccessTimeRules
            {
                Action = account.Action ?? DefaultAction,
                Allow = account.Allow,
                Deny = account.Deny
            };
        }

        return null;
    }

    /// <summary>
    /// Same precedence and list merging as the time rules, applied to geo Allow and Deny lists.
    /// </summary>
    private static GeoLocationRules? ResolveGeoRules(GeoLocationRulesForOrg? org, GeoLocationRulesForAccount? account)
    {
        if (org != null)
        {
            if (org.Lock == true || account == null)
            {
                return new GeoLocationRules
                {
                    Action = org.Action ?? DefaultAction,
                    Allow = org.Allow,
                    Deny = org.Deny
                };
            }

            if (account.Resolve == ResolutionStrategy.Replace)
            {
                return new GeoLocationRules
                {
                    Action = account.Action ?? DefaultAction,
                    Allow = account.Allow,
                    Deny = account.Deny
                };
            }
            else if (account.Resolve == ResolutionStrategy.Extend)
            {
                return new GeoLocationRules
                {
                    Action = account.Action ?? org?.Action ?? DefaultAction,
                    Allow = MergeArrays(org?.Allow, account.Allow),
                    Deny = MergeArrays(org?.Deny, account.Deny)
                };
            }

            return null;
        }

        if (account != null)
        {
            return new GeoLocationRules
            {
                Action = account.Action ?? DefaultAction,
                Allow = account.Allow,
                Deny = account.Deny
            };
        }

        return null;
    }

    /// <summary>
    /// Same precedence and list merging as the time rules, applied to IP Allow and Deny lists.
    /// </summary>
    private static IPAddressRules? ResolveIpRules(IPAddressRulesForOrg? org, IPAddressRulesForAccount? account)
    {
        if (org != null)
        {
            if (org.Lock == true || account == null)
            {
                return new IPAddressRules
                {
                    Action = org.Action ?? DefaultAction,
                    Allow = org.Allow,
                    Deny = org.Deny
                };
            }

            if (account.Resolve == ResolutionStrategy.Replace)
            {
                return new IPAddressRules
                {
                    Action = account.Action ?? DefaultAction,
                    Allow = account.Allow,
                    Deny = account.Deny
                };
            }
            else if (account.Resolve == ResolutionStrategy.Extend)
            {
                return new IPAddressRules
                {
                    Action = account.Action ?? org?.Action ?? DefaultAction,
                    Allow = MergeArrays(org?.Allow, account.Allow),
                    Deny = MergeArrays(org?.Deny, account.Deny)
                };
            }

            return null;
        }

        if (account != null)
        {
            return new IPAddressRules
            {
                Action = account.Action ?? DefaultAction,
                Allow = account.Allow,
                Deny = account.Deny
            };
        }

        return null;
    }

    /// <summary>
    /// Concatenates two arrays. If both are null => null. If one null -> return the other.
    /// </summary>
    private static T[] MergeArrays<T>(T[] arr1, T[] arr2)
    {
        // When one side is null, the other array instance is returned itself, not copied.
        if (arr1 == null)
            return arr2;
        if (arr2 == null)
            return arr1;

        // For example, merging [a, b] with [c] gives [a, b, c]; no duplicate is removed and no
        // order is changed.
        var combined = new T[arr1.Length + arr2.Length];
        arr1.CopyTo(combined, 0);
        arr2.CopyTo(combined, arr1.Length);
        return combined;
    }

    /// <summary>
    /// Unlike the other categories, govern limits have no unresolved case: any strategy other than
    /// ReplaceOrg overlays the account on the org.
    /// </summary>
    private static GovernLimits? ResolveGovernLimits(GovernLimitsForOrg? org, GovernLimitsForAccount? account)
    {
        if (org != null)
        {
            if (org.Lock == true || account == null)
            {
                return GovernLimitsFromOrg(org);
            }

            // ReplaceOrg ignores every org threshold, so thresholds the account leaves null stay
            // null.
            if (account.Resolve == GovernLimitsResolutionStrategy.ReplaceOrg)
            {
                return GovernLimitsFromAccount(account);
            }

            // Both sides are first copied into GovernLimits so that a single overlay routine can
            // merge them, with the account as the overlay.
            return OverlayGovernLimits(GovernLimitsFromOrg(org), GovernLimitsFromAccount(account));
        }

        if (account != null)
        {
            return GovernLimitsFromAccount(account);
        }

        return null;
    }

    /// <summary>
    /// Copies fields one to one; the endpoint dictionaries are shared with the org object, not
    /// cloned.
    /// </summary>
    private static GovernLimits GovernLimitsFromOrg(GovernLimitsForOrg org)
    {
        return new GovernLimits
        {
            KeysRetrieved = org.KeysRetrieved,
            KeysCreated = org.KeysCreated,
            TotalFails = org.TotalFails,
            ApiCalls = org.ApiCalls,
            ApiFails = org.ApiFails,
            ApiCallsByEndpoint = org.ApiCallsByEndpoint,
            ApiFailsByEndpoint = org.ApiFailsByEndpoint
        };
    }

    /// <summary>
    /// Copies fields one to one; the endpoint dictionaries are shared with the account object, not
    /// cloned.
    /// </summary>
    private static GovernLimits GovernLimitsFromAccount(GovernLimitsForAccount account)
    {
        return new GovernLimits
        {
            KeysRetrieved = account.KeysRetrieved,
            KeysCreated = account.KeysCreated,
            TotalFails = account.TotalFails,
            ApiCalls = account.ApiCalls,
            ApiFails = account.ApiFails,
            ApiCallsByEndpoint = account.ApiCallsByEndpoint,
            ApiFailsByEndpoint = account.ApiFailsByEndpoint
        };
    }

    /// <summary>
    /// Scalar thresholds take the overlay value when it is non-null and the base value otherwise.
    /// The endpoint maps are merged key by key.
    /// </summary>
    private static GovernLimits OverlayGovernLimits(GovernLimits baseGL, GovernLimits overlay)
    {
        return new GovernLimits
        {
            KeysRetrieved = overlay.KeysRetrieved ?? baseGL.KeysRetrieved,
            KeysCreated = overlay.KeysCreated ?? baseGL.KeysCreated,
            TotalFails = overlay.TotalFails ?? baseGL.TotalFails,
            ApiCalls = overlay.ApiCalls ?? baseGL.ApiCalls,
            ApiFails = overlay.ApiFails ?? baseGL.ApiFails,
            ApiCallsByEndpoint = MergeEndpointDicts(baseGL.ApiCallsByEndpoint, overlay.ApiCallsByEndpoint),
            ApiFailsByEndpoint = MergeEndpointDicts(baseGL.ApiFailsByEndpoint, overlay.ApiFailsByEndpoint)
        };
    }

    /// <summary>
    /// For example, base {"/a": X, "/b": Y} with overlay {"/b": Z} yields {"/a": X, "/b": Z}. An
    /// overlay entry replaces the whole PeriodThresholds of that key rather than merging its
    /// periods.
    /// </summary>
    private static Dictionary<string, PeriodThresholds>? MergeEndpointDicts(
        Dictionary<string, PeriodThresholds>? baseDicts,
        Dictionary<string, PeriodThresholds>? overlay)
    {
        if (overlay == null) return baseDicts;
        if (baseDicts == null) return overlay;

        // A new dictionary is built so that neither input map is changed by the overlay writes.
        var merged = new Dictionary<string, PeriodThresholds>(baseDicts);
        foreach (var kv in overlay)
        {
            merged[kv.Key] = kv.Value;
        }

        // Reached only when both maps are non-null. If both are empty, the result is null rather
        // than an empty map.
        return merged.Count > 0 ? merged : null;
    }
    #endregion
}
