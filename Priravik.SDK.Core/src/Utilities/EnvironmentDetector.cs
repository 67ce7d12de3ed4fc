using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Reads the environment settings from <c>PRIRAVIK_*</c> environment variables.
/// </summary>
public static class EnvironmentDetector
{
    /// <summary>
    /// Used when PRIRAVIK_RESPONSE_DELAY_MS is unset or not a non-negative integer.
    /// </summary>
    public const int DefaultResponseDelayMilliseconds = 30;

    public static SdkEnvironment Detect()
        => new()
        {
            ResponseEndpointDelayMilliseconds =
                int.TryParse(System.Environment.GetEnvironmentVariable("PRIRAVIK_RESPONSE_DELAY_MS"), out var ms) && ms >= 0
                    ? ms
                    : DefaultResponseDelayMilliseconds,
        };
}
