namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Date conversions for the wire: Unix seconds and ISO 8601 in UTC.
/// </summary>
public static class DateHelpers
{
    /// <summary>
    /// Seconds since the epoch; a date of unspecified kind is taken as UTC.
    /// </summary>
    public static long? NormalizeToUnixTimestamp(DateTime? date)
        => date is { } d ? new DateTimeOffset(AsUtc(d)).ToUnixTimeSeconds() : null;

    /// <summary>
    /// Like JavaScript's toISOString, e.g. <c>2025-01-31T12:00:00.000Z</c>.
    /// </summary>
    public static string ToIsoStringUtc(DateTime date) => AsUtc(date).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static DateTime AsUtc(DateTime date)
        => date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
}
