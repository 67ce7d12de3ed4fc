using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models
{
    /// <summary>
    /// Serialized by member name, so renaming a member changes the JSON value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<JsonMissingFieldBehavior>))]
    public enum JsonMissingFieldBehavior
    {
        Ignore,
        Error
    }

    [JsonConverter(typeof(JsonStringEnumConverter<JsonNonStringFieldBehavior>))]
    public enum JsonNonStringFieldBehavior
    {
        Ignore,
        Error
    }

    /// <summary>
    /// No JsonConverter attribute, so with default System.Text.Json settings this serializes as its
    /// integer value; reordering members changes that value.
    /// </summary>
    public enum ProtocolVersion
    {
        /// <summary>r1: encrypted one-way hash transport.</summary>
        R1,
        /// <summary>h1: encrypted key transport.</summary>
        H1,
        /// <summary>t1: encrypted key transport with scrubbing.</summary>
        T1,
        /// <summary>q1: keyed hash with high entropy.</summary>
        Q1,
        /// <summary>t2: keyed hash with high entropy and scrubbing.</summary>
        T2
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ResponseErrorMode>))]
    public enum ResponseErrorMode
    {
        /// <summary>
        /// Disabled serializes as an empty string, keeping it distinct from the named environments.
        /// </summary>
        [JsonStringEnumMemberName("")]
        Disabled,
        [JsonStringEnumMemberName("prod")]
        Prod,
        [JsonStringEnumMemberName("preprod")]
        Preprod,
        [JsonStringEnumMemberName("cust-staging")]
        CustStaging
    }

    /// <summary>
    /// Wire values are lowercase, so JSON must use "daily" or "hourly", not the member names.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<UsageDataGranularity>))]
    public enum UsageDataGranularity
    {
        /// <summary>One record per day.</summary>
        [JsonStringEnumMemberName("daily")]
        Daily,
        /// <summary>One record per hour.</summary>
        [JsonStringEnumMemberName("hourly")]
        Hourly
    }
}
