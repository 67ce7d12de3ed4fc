using System.Net.Http.Headers;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Sets the headers of the two POSTs of a split exchange.
/// </summary>
internal static class HeaderBuilder
{
    private const string CommandHeader = "x-csa-command";
    private const string ErrorModeHeader = "x-csa-error-mode";

    /// <summary>Bearer token (when there is one) and command.</summary>
    public static void AddRequestHeaders(HttpRequestMessage message, string command, string? token)
    {
        // The auth calls run before any token exists, so an empty token sends no Authorization.
        if (!string.IsNullOrEmpty(token))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        message.Headers.Add(CommandHeader, command);
    }

    /// <summary>As the request headers, plus the error mode unless it is Disabled.</summary>
    public static void AddResponseHeaders(HttpRequestMessage message, string command, string? token, ResponseErrorMode? errorMode)
    {
        AddRequestHeaders(message, command, token);
        var mode = errorMode switch
        {
            ResponseErrorMode.Prod => "prod",
            ResponseErrorMode.Preprod => "preprod",
            ResponseErrorMode.CustStaging => "cust-staging",
            _ => null,
        };
        if (mode != null)
        {
            message.Headers.Add(ErrorModeHeader, mode);
        }
    }
}
