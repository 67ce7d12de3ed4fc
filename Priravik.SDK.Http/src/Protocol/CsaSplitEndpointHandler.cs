using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Http.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// Handles communication using split request and response endpoints.
/// This is the handler for the v3.6.0+ split protocol endpoints.
/// </summary>
internal class CsaSplitEndpointHandler : ICsaSplitEndpointHandler
{
    private readonly HttpClient _httpClient;
    private readonly ICy4SDK _sdk;
    private readonly Func<CancellationToken, Task> _authorize;
    private readonly AdaptiveDelayTuner? _tuner;
    private const int TimeoutMilliseconds = 30000;

    /// <summary>
    /// The monotonic clock reading, in milliseconds, before which the client
    /// must not send anything. When the server refuses with a governance delay
    /// we remember the moment we are released, and refuse our own attempts
    /// until then rather than immediately superseding the refusal with a new
    /// request-id. Interlocked; shared across concurrent calls. Zero when
    /// nothing is held.
    /// </summary>
    private long _holdUntilMs;

    /// <summary>
    /// The local governance hold, as an already-built exception when one is
    /// currently in effect; null otherwise.
    /// </summary>
    private CsaGovernanceException? HeldException(string? requestId, string? csaRegion = null)
    {
        var holdUntil = Interlocked.Read(ref _holdUntilMs);
        if (holdUntil == 0) return null;

        // Round up so a hold with 1 ms left still reports 1 second. Once the wait reaches zero,
        // null is returned, so the expired hold never needs to be cleared.
        var remainingSeconds = (int)Math.Ceiling((holdUntil - NowMs()) / 1000.0);
        if (remainingSeconds <= 0) return null;

        return new CsaGovernanceException(requestId,
                $"Account is governed - Check back in {remainingSeconds} seconds",
                remainingSeconds) { CsaRegion = csaRegion };
    }

    /// <summary>
    /// How the hold check and governance-refusal handling read the current time.
    /// Replaceable so the governance hold can be tested deterministically,
    /// without waiting the real delay out.
    /// </summary>
    internal Func<long> NowMs { get; set; } = () => Environment.TickCount64;

    public CsaSplitEndpointHandler(HttpClient httpClient, ICy4SDK sdk, Func<CancellationToken, Task> authorize, AdaptiveDelayTuner? tuner = null)
    {
        _httpClient = httpClient;
        _sdk = sdk;
        _authorize = authorize;
        _tuner = tuner;
    }

    public async Task<CsaResponse<TResponse>> Cy4FetchAsync<TResponse, TPayload>(
        TPayload payloadData,
        SplitEndpoint endpointConfig,
        CancellationToken ct)
    {
        return await Cy4FetchAsync<TResponse, TPayload>(
            payloadData,
            endpointConfig,
            null,
            TimeSpan.FromMilliseconds(TimeoutMilliseconds),
            ct);
    }

    public async Task<CsaResponse<TResponse>> Cy4FetchAsync<TResponse, TPayload>(
        TPayload payloadData,
        SplitEndpoint endpointConfig,
        TimeSpan timeout,
        CancellationToken ct)
    {
        return await Cy4FetchAsync<TResponse, TPayload>(
            payloadData,
            endpointConfig,
            null,
            timeout,
            ct);
    }

    public async Task<CsaResponse<TResponse>> Cy4FetchRegionalAsync<TResponse, TPayload>(
        TPayload payloadData,
        SplitEndpoint endpointConfig,
        string? apiEndpoint,
        TimeSpan timeout,
        CancellationToken ct)
    {
        return await Cy4FetchAsync<TResponse, TPayload>(
            payloadData,
            endpointConfig,
            apiEndpoint,
            timeout,
            ct);
    }

    private async Task<CsaResponse<TResponse>> Cy4FetchAsync<TResponse, TPayload>(
        TPayload payloadData,
        SplitEndpoint endpointConfig,
        string? apiEndpoint,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Assert the version gate for this endpoint type
        CsaVersionGate.Assert(_sdk.State.Token, endpointConfig);

        // Authorize before every request when possible
        await _authorize(ct).ConfigureAwait(false);

        // Execute the request
        return await RunWithTunerAsync(
            endpointConfig.RequestName,
            ExtractQty(payloadData),
            async (delayMs) =>
            {
                // Generate request ID
                var requestId = Guid.NewGuid().ToString();

                // Encrypt the request
                var encryptedPayload = await ProtocolRouter.EncryptRequestAsync(_sdk, payloadData, requestId, ct);
                // The account is set after encryption, so it goes out on the wire outside the
                // encrypted part produced by EncryptRequestAsync.
                encryptedPayload.Account = _sdk.Config.Account;

                // Build response request
                var responsePayload = PayloadBuilder.BuildResponsePayload(requestId, _sdk.State.ActivationId);

                // Determine URLs
                var requestUrl = UrlBuilder.GetRequestUrl(_sdk.Config, endpointConfig, apiEndpoint);
                var responseUrl = UrlBuilder.GetResponseUrl(_sdk.Config, endpointConfig, apiEndpoint);

                // Create HTTP requests
                var requestContent = PayloadBuilder.ToJsonContent(encryptedPayload);
                var responseContent = PayloadBuilder.ToJsonContent(responsePayload);

                var requestMessage = CreateRequestMessage(HttpMethod.Post, requestUrl, requestContent, endpointConfig.RequestName);
                var responseMessage = CreateResponseMessage(HttpMethod.Post, responseUrl, responseContent, endpointConfig.ResponseName);

                // Execute: fire the request POST, wait the configured delay, then fire the response POST.
                var (responseBody, csaRegion) = await ExchangeAsync(
                    requestMessage,
                    responseMessage,
                    delayMs,
                    requestId,
                    timeout,
                    ct).ConfigureAwait(false);

                // Parse response
                var csaResponse = PayloadBuilder.Deserialize<CsaRawResponse>(responseBody);

                if (csaResponse == null)
                {
                    throw new ValidationException("Invalid response format");
                }

                // Decrypt the response
                var result = await ProtocolRouter.DecryptResponseAsync<TResponse>(_sdk, csaResponse, requestId, ct);
                // The region read from the request leg's header is attached to the decrypted
                // result.
                result.CsaRegion = csaRegion;
                return result;
            }).ConfigureAwait(false);
    }

    public async Task<SplitResponse> ExecuteRawAsync<TRequest, TResponse>(
        SplitEndpoint endpoint,
        TRequest requestPayload,
        TResponse responsePayload,
        string requestId,
        CancellationToken ct)
    {
        return await ExecuteRawAsync(
            endpoint,
            requestPayload,
            responsePayload,
            requestId,
            null,
            TimeSpan.FromMilliseconds(TimeoutMilliseconds),
            ct).ConfigureAwait(false);
    }

    public async Task<SplitResponse> ExecuteRawAsync<TRequest, TResponse>(
        SplitEndpoint endpoint,
        TRequest requestPayload,
        TResponse responsePayload,
        string requestId,
        TimeSpan timeout,
        CancellationToken ct)
    {
        return await ExecuteRawAsync(
            endpoint,
            requestPayload,
            responsePayload,
            requestId,
            null,
            timeout,
            ct).ConfigureAwait(false);
    }

    public async Task<SplitResponse> ExecuteRawRegionalAsync<TRequest, TResponse>(
        SplitEndpoint endpoint,
        TRequest requestPayload,
        TResponse responsePayload,
        string requestId,
        string? apiEndpoint,
        TimeSpan timeout,
        CancellationToken ct)
    {
        return await ExecuteRawAsync(
            endpoint,
            requestPayload,
            responsePayload,
            requestId,
            apiEndpoint,
            timeout,
            ct).ConfigureAwait(false);
    }

    private async Task<SplitResponse> ExecuteRawAsync<TRequest, TResponse>(
        SplitEndpoint endpoint,
        TRequest requestPayload,
        TResponse responsePayload,
        string requestId,
        string? apiEndpoint,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Authentication endpoints skip authorize, since authorizing may itself depend on these
        // calls.
        if (!IsAuthEndpoint(endpoint))
        {
            await _authorize(ct).ConfigureAwait(false);
        }

        // The URLs are resolved once, outside the retry lambda. A resend reuses the caller's
        // payloads and requestId.
        var requestUrl = UrlBuilder.GetRequestUrl(_sdk.Config, endpoint, apiEndpoint);
        var responseUrl = UrlBuilder.GetResponseUrl(_sdk.Config, endpoint, apiEndpoint);

        // Raw calls always size the tuner with a qty of 1, whatever the payload holds.
        return await RunWithTunerAsync(endpoint.RequestName, qty: 1, async (delayMs) =>
        {
            // Create HTTP requests
            var requestContent = PayloadBuilder.ToJsonContent(requestPayload);
            var responseContent = PayloadBuilder.ToJsonContent(responsePayload);

            var requestMessage = CreateRequestMessage(HttpMethod.Post, requestUrl, requestContent, endpoint.RequestName);
            var responseMessage = CreateResponseMessage(HttpMethod.Post, responseUrl, responseContent, endpoint.ResponseName);

            // Execute: fire the request POST, wait the configured delay, then fire the response POST.
            var (responseBody, csaRegion) = await ExchangeAsync(
                requestMessage,
                responseMessage,
                delayMs,
                requestId,
                timeout,
                ct).ConfigureAwait(false);

            return new SplitResponse(responseBody, csaRegion);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one send with the delay to use this time. Without a tuner the value is
    /// the configured delay; with one it is the tuner's current value, and an early
    /// poll on a resend-safe command is retried once.
    /// </summary>
    private async Task<T> RunWithTunerAsync<T>(string command, int qty, Func<int, Task<T>> sendOnce)
    {
        if (_tuner == null)
        {
            // Without a tuner, each call sends once with the configured delay, or 0 when no
            // environment is set. Nothing is retried or reported.
            var configuredDelayMs = _sdk.Config.Environment?.ResponseEndpointDelayMilliseconds ?? 0;
            return await sendOnce(configuredDelayMs).ConfigureAwait(false);
        }

        var attempt = 0;
        // The loop leaves only by returning a result or rethrowing. Any exception that is not an
        // early poll passes straight through without a tuner report.
        while (true)
        {
            var delayMs = _tuner.Get(command, qty);
            var startedAt = Stopwatch.GetTimestamp();
            try
            {
                var result = await sendOnce(delayMs).ConfigureAwait(false);
                // Success is reported only when the whole exchange took at least the chosen delay.
                // A faster run, for example 80 ms against a 120 ms delay, proves nothing about
                // whether that delay is long enough, so the tuner is left unchanged.
                if (Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds >= delayMs)
                {
                    _tuner.ReportSuccess(command);
                }
                return result;
            }
            catch (CsaException ex) when (AdaptiveDelayTuner.IsEarlyPoll(ex))
            {
                // Only the first early poll of a resend-safe command is retried, and the retry
                // reads a fresh delay from the tuner. A second early poll counts as a hard
                // failure. A command that is not resend-safe reports the early poll and rethrows
                // without resending.
                if (attempt == 0 && AdaptiveDelayTuner.IsResendSafe(command))
                {
                    _tuner.ReportEarlyPoll(command);
                    attempt++;
                    continue;
                }

                if (attempt > 0)
                {
                    _tuner.ReportHardFailure(command);
                }
                else
                {
                    _tuner.ReportEarlyPoll(command);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// The qty a command is asking the server to do, for sizing the tuner's sleep.
    /// </summary>
    private static int ExtractQty(object? payloadData)
    {
        // Only a JsonObject payload with a positive integer "qty" counts. Every other payload,
        // including a typed object that has a Qty member, sizes as 1.
        if (payloadData is JsonObject o && o.TryGetPropertyValue("qty", out var node) &&
            node is JsonValue v && v.TryGetValue<int>(out var qty) && qty > 0)
        {
            return qty;
        }
        return 1;
    }

    internal static string? GetCsaRegion(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("x-csa-region", out var values))
        {
            return null;
        }

        // Only the first header value counts. A blank value is treated as having no region.
        var region = values.FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(region) ? null : region;
    }

    /// <summary>
    /// Await both halves of a split exchange without losing an early response POST.
    /// Observe means: await the task (so nothing goes unobserved) but don't abort on failure.
    /// A 425 that resolves before the request POST must not tear down the pending call.
    /// </summary>
    internal static async Task<(HttpResponseMessage RequestResponse, HttpResponseMessage ResponseResponse, string? CsaRegion)> AwaitSplitResponsesAsync(
        Task<HttpResponseMessage> requestTask,
        Task<HttpResponseMessage> responseTask,
        CancellationTokenSource? responseAbort = null)
    {
        // Start the observation wrapper BEFORE awaiting the request POST, so an
        // early 425 on the response POST is captured rather than going unobserved.
        var responseResultTask = CaptureResponseAsync(responseTask);

        HttpResponseMessage requestResponse;
        try
        {
            // If the request POST faults, the catch below cancels the response leg through
            // responseAbort and rethrows. The captured response result is then left to finish on
            // its own.
            requestResponse = await requestTask.ConfigureAwait(false);
        }
        catch
        {
            // Request failed - abort the response leg.
            responseAbort?.Cancel();
            throw;
        }

        var csaRegion = GetCsaRegion(requestResponse);

        // Wait for the response leg only after the request leg has settled, so its failure or
        // early 425 is never raised ahead of a request-leg error. A response-leg failure is
        // wrapped as a TransportException that still carries the region read from the request leg.
        var (responseResponse, responseFailure) = await responseResultTask.ConfigureAwait(false);

        if (responseFailure != null)
        {
            throw new TransportException(responseFailure.Message, responseFailure) { CsaRegion = csaRegion };
        }

        return (requestResponse, responseResponse!, csaRegion);
    }

    /// <summary>
    /// Capture the response POST result without letting a failure bypass the
    /// caller's awaited request POST.
    /// </summary>
    private static async Task<(HttpResponseMessage? Response, Exception? Failure)> CaptureResponseAsync(
        Task<HttpResponseMessage> responseTask)
    {
        try
        {
            var response = await responseTask.ConfigureAwait(false);
            return (response, null);
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    private async Task<(string Body, string? CsaRegion)> ExchangeAsync(
        HttpRequestMessage requestMessage,
        HttpRequestMessage responseMessage,
        int delayMs,
        string requestId,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // While a governance hold is in effect, refuse locally instead of sending.
        var hold = HeldException(requestId);
        // A held call throws before any token source or POST is created, so nothing is sent while
        // the hold lasts.
        if (hold != null) throw hold;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single timeout covers both POSTs and the sleep between them, not each leg on its own.
        timeoutCts.CancelAfter(timeout);
        var cancellationToken = timeoutCts.Token;
        // This is a separate child source so that only the response leg can be cancelled through
        // AwaitSplitResponsesAsync. It still inherits both the caller's cancellation and the
        // overall timeout.
        using var responseTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Start the request POST (the install headers + encrypted payload).
        var requestTask = _httpClient.SendAsync(requestMessage, cancellationToken);

        // Sleep the agreed delay so the server is already polling for us before
        // the response POST lands. A non-positive delay just skips the sleep.
        if (delayMs > 0)
        {
            try
            {
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Sleep cancelled - make sure the request POST doesn't surface an
                // unobserved exception before rethrowing.
                Observe(requestTask);
                throw;
            }
        }

        // Now send the response POST to actually retrieve the encrypted result.
        var responseTask = _httpClient.SendAsync(responseMessage, responseTimeoutCts.Token);

        // Observe-not-abort: an early 425 on the response POST must not tear
        // down the agreed flow before the request POST has been consulted.
        var (requestResponse, responseResponse, csaRegion) =
            await AwaitSplitResponsesAsync(requestTask, responseTask, responseTimeoutCts).ConfigureAwait(false);

        // A 408 on the response leg is thrown with an empty message and before the body is read.
        if (responseResponse.StatusCode == System.Net.HttpStatusCode.RequestTimeout)
        {
            throw new CsaException(requestId, 408, "") { CsaRegion = csaRegion };
        }

        // Read the response body
        var content = await responseResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

        // The body is read before this check because the governance delay is taken from the JSON
        // body.
        if (responseResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // A governance refusal. Remember when it lifts, so we don't immediately
            // supersede it with a new request-id - see _holdUntilMs.
            var (message, governanceDelay) = ExtractErrorWithGovernance(content);
            if (governanceDelay > 0)
            {
                // Record the release time on the monotonic clock. For example, a governance_delay
                // of 15 at a clock of 1,000,000 ms holds every send until 1,015,000 ms. A delay of
                // zero or less leaves any existing hold untouched.
                Interlocked.Exchange(ref _holdUntilMs, NowMs() + governanceDelay * 1000L);
            }
            throw new CsaGovernanceException(requestId, message, governanceDelay) { CsaRegion = csaRegion };
        }

        if (!responseResponse.IsSuccessStatusCode)
        {
            // While a governance hold is still in effect, surface the remaining
            // wait rather than the raw 404. Past it, the 404 speaks for itself.
            // See HeldException, _holdUntilMs.
            if (responseResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var held = HeldException(requestId, csaRegion);
                if (held != null) throw held;
            }

            var errorMessage = ExtractErrorMessage(content);
            throw new CsaException(requestId, (int)responseResponse.StatusCode, errorMessage) { CsaRegion = csaRegion };
        }

        return (content, csaRegion);
    }

    /// <summary>
    /// Observe a task so its exception is not left unobserved.
    /// Does not abort or change behavior - fire-and-forget observation only.
    /// </summary>
    private static void Observe(Task task)
    {
        // The continuation only reads t.Exception, which marks the fault as observed. It runs only
        // when the task faults and does not change the outcome.
        task.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private HttpRequestMessage CreateRequestMessage(HttpMethod method, string url, HttpContent content, string command)
    {
        var message = new HttpRequestMessage(method, url)
        {
            Content = content
        };
        HeaderBuilder.AddRequestHeaders(message, command, _sdk.State.Token);
        return message;
    }

    private HttpRequestMessage CreateResponseMessage(HttpMethod method, string url, HttpContent content, string command)
    {
        var message = new HttpRequestMessage(method, url)
        {
            Content = content
        };
        // Only the response POST carries the configured error mode in its headers.
        HeaderBuilder.AddResponseHeaders(message, command, _sdk.State.Token, _sdk.Config.ResponseErrorMode);
        return message;
    }

    private static bool IsAuthEndpoint(SplitEndpoint endpoint)
    {
        // The match uses == on SplitEndpoint, a class that does not override equality. A
        // descriptor counts as an auth endpoint only if it is one of these exact
        // CsaSplitEndpoints instances.
        return endpoint == CsaSplitEndpoints.ACTIVATE_CLIENT ||
               endpoint == CsaSplitEndpoints.TOKEN ||
               endpoint == CsaSplitEndpoints.INITIATE_PASSWORD_RESET ||
               endpoint == CsaSplitEndpoints.CONFIRM_PASSWORD_RESET;
    }

    private static string ExtractErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msgProp))
            {
                // A "message" property that holds JSON null yields an empty string. A body without
                // the property falls through and returns the whole raw body.
                return msgProp.GetString() ?? "";
            }
        }
        catch (JsonException)
        {
            // Not JSON, return raw body
        }
        return body;
    }

    private static (string Message, int GovernanceDelaySeconds) ExtractErrorWithGovernance(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var message = "";
            var governanceDelay = 0;

            if (doc.RootElement.TryGetProperty("message", out var msgProp))
            {
                message = msgProp.GetString() ?? "";
            }

            if (doc.RootElement.TryGetProperty("governance_delay", out var delayProp))
            {
                // GetInt32 throws InvalidOperationException, not JsonException, for a non-numeric
                // governance_delay, so that exception escapes this method.
                governanceDelay = delayProp.GetInt32();
            }

            return (message, governanceDelay);
        }
        catch (JsonException)
        {
            // For a body that is not JSON, the raw text becomes the message and no hold is set.
            return (body, 0);
        }
    }
}

/// <summary>
/// Header-only split endpoint descriptor used internally by CsaSplitEndpoints.
/// </summary>
internal class SplitEndpoint
{
    public string DomainPrefix { get; }
    public string RequestName { get; }
    public string ResponseName { get; }
    public string Since { get; }

    /// <summary>
    /// Endpoints built without a since value are gated from 3.6.0.
    /// </summary>
    public SplitEndpoint(string domainPrefix, string requestName, string responseName)
        : this(domainPrefix, requestName, responseName, "3.6.0") { }

    public SplitEndpoint(string domainPrefix, string requestName, string responseName, string since)
    {
        DomainPrefix = domainPrefix;
        RequestName = requestName;
        ResponseName = responseName;
        Since = since;
    }
}
