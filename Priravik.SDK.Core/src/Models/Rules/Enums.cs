/*
 * Enumerations used by the rule models, each serialized to JSON as a string.
 */
using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models.Rules
{
    /// <summary>
    /// These members carry no name attributes, so they serialize by their C# names, such as Sun.
    /// Inside this namespace the name DayOfWeek refers to this enum, not System.DayOfWeek.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<DayOfWeek>))]
    public enum DayOfWeek
    {
        Sun,
        Mon,
        Tue,
        Wed,
        Thu,
        Fri,
        Sat
    }

    /// <summary>
    /// Serializes as the kebab-case strings overlay-org and replace-org.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<GovernLimitsResolutionStrategy>))]
    public enum GovernLimitsResolutionStrategy
    {
        [JsonStringEnumMemberName("overlay-org")]
        OverlayOrg,
        [JsonStringEnumMemberName("replace-org")]
        ReplaceOrg
    }

    /// <summary>
    /// Serializes as the lowercase strings disable, extend and replace rather than as integers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ResolutionStrategy>))]
    public enum ResolutionStrategy
    {
        [JsonStringEnumMemberName("disable")]
        Disable,
        [JsonStringEnumMemberName("extend")]
        Extend,
        [JsonStringEnumMemberName("replace")]
        Replace
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ViolationAction>))]
    public enum ViolationAction
    {
        [JsonStringEnumMemberName("deactivate")]
        Deactivate,
        [JsonStringEnumMemberName("notify")]
        Notify
    }
}
