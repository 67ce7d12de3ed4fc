using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Compares the CSA version a token reports with the version each command needs.
/// </summary>
internal static class CsaVersionGate
{
    /// <summary>
    /// Throws <see cref="CsaVersionException"/> when the token reports a version below the
    /// endpoint's <see cref="SplitEndpoint.Since"/>. A token that reports no version passes: the
    /// gate runs before authorization, when there may be no token yet.
    /// </summary>
    public static void Assert(string? token, SplitEndpoint endpoint)
    {
        var reported = JwtValidation.CsaVersion(token);
        if (Parse(reported) is { } version && version < Parse(endpoint.Since))
        {
            throw new CsaVersionException(endpoint.RequestName, endpoint.Since, reported!);
        }
    }

    /// <summary>Whether the token reports a version that serves the command; false when unknown.</summary>
    public static bool Supports(string? token, string command)
    {
        var endpoint = CsaSplitEndpoints.All.FirstOrDefault(e => e.RequestName == command);
        return endpoint != null && Parse(JwtValidation.CsaVersion(token)) is { } version && version >= Parse(endpoint.Since);
    }

    private static Version? Parse(string? version) => Version.TryParse(version, out var parsed) ? parsed : null;
}
