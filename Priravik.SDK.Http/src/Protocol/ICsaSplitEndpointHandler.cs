using Priravik.SDK.Http.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Sends split exchanges: a request POST, then a response POST that fetches the result.
/// </summary>
internal interface ICsaSplitEndpointHandler
{
    /// <summary>Encrypted exchange on the configured endpoint with the default timeout.</summary>
    Task<CsaResponse<TResponse>> Cy4FetchAsync<TResponse, TPayload>(
        TPayload payloadData, SplitEndpoint endpointConfig, CancellationToken ct);

    /// <summary>Encrypted exchange on the configured endpoint with the given timeout.</summary>
    Task<CsaResponse<TResponse>> Cy4FetchAsync<TResponse, TPayload>(
        TPayload payloadData, SplitEndpoint endpointConfig, TimeSpan timeout, CancellationToken ct);

    /// <summary>Encrypted exchange on the given (regional) endpoint.</summary>
    Task<CsaResponse<TResponse>> Cy4FetchRegionalAsync<TResponse, TPayload>(
        TPayload payloadData, SplitEndpoint endpointConfig, string? apiEndpoint, TimeSpan timeout, CancellationToken ct);

    /// <summary>Exchange of caller-built bodies on the configured endpoint with the default timeout.</summary>
    Task<SplitResponse> ExecuteRawAsync<TRequest, TResponse>(
        SplitEndpoint endpoint, TRequest requestPayload, TResponse responsePayload, string requestId, CancellationToken ct);

    /// <summary>Exchange of caller-built bodies on the configured endpoint with the given timeout.</summary>
    Task<SplitResponse> ExecuteRawAsync<TRequest, TResponse>(
        SplitEndpoint endpoint, TRequest requestPayload, TResponse responsePayload, string requestId, TimeSpan timeout, CancellationToken ct);

    /// <summary>Exchange of caller-built bodies on the given (regional) endpoint.</summary>
    Task<SplitResponse> ExecuteRawRegionalAsync<TRequest, TResponse>(
        SplitEndpoint endpoint, TRequest requestPayload, TResponse responsePayload, string requestId, string? apiEndpoint, TimeSpan timeout, CancellationToken ct);
}
