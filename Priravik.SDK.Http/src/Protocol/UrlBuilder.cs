using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Builds split-exchange URLs: <c>{endpoint}/{DomainPrefix}/{name}</c>.
/// </summary>
internal static class UrlBuilder
{
    /// <summary>The request POST URL, on the given endpoint or else the configured one.</summary>
    public static string GetRequestUrl(SdkConfig config, SplitEndpoint endpoint, string? apiEndpoint = null)
        => Build(apiEndpoint ?? config.ApiEndpoint, endpoint, endpoint.RequestName);

    /// <summary>The response POST URL, on the given endpoint or else the configured one.</summary>
    public static string GetResponseUrl(SdkConfig config, SplitEndpoint endpoint, string? apiEndpoint = null)
        => Build(apiEndpoint ?? config.ApiEndpoint, endpoint, endpoint.ResponseName);

    /// <summary>
    /// The base endpoint of one region. Regions are addressed by path rather than host name, so a
    /// single server (the stand-in on 127.0.0.1 included) can serve them all.
    /// </summary>
    public static string GetRegionalApiEndpoint(string endpoint, string region)
        => $"{endpoint.TrimEnd('/')}/regions/{Uri.EscapeDataString(region)}";

    private static string Build(string? apiEndpoint, SplitEndpoint endpoint, string name)
        => $"{apiEndpoint?.TrimEnd('/')}/{endpoint.DomainPrefix}/{name}";
}
