// Stand-in for the CSA service: the split exchange (request leg does the work, response leg returns it).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CsaServer;

public sealed partial class CsaServerApp
{
    /// <summary>How long a response poll waits for its result before it counts as early: just under the SDK's 30 s per call.</summary>
    private static readonly TimeSpan ResultWait = TimeSpan.FromSeconds(29);

    /// <summary>The commands that need no bearer token.</summary>
    private static readonly HashSet<string> AuthCommandNames = ["activate_client", "get_api_token", "initiate_password_reset", "confirm_password_reset"];

    /// <summary>The commands whose bodies and answers are plain JSON rather than protected envelopes.</summary>
    private static readonly HashSet<string> RawCommandNames = ["activate_client", "initiate_password_reset", "confirm_password_reset", "get_usage_data", "get_request_log"];

    private async Task<IResult> ServeAsync(HttpContext context, string region, string command)
    {
        JsonObject? body;
        try
        {
            body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted).ConfigureAwait(false) as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }
        if (body?["request_id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var requestId))
            return Answer(400, Message("request_id is required"));

        if (command.EndsWith("_response", StringComparison.Ordinal))
        {
            if (HoldResults)
            {
                HoldResults = false;
                return Answer(404, Message("response not found"));
            }
            try
            {
                var (status, answer) = await Slot(requestId).Task.WaitAsync(ResultWait, context.RequestAborted).ConfigureAwait(false);
                _results.TryRemove(requestId, out _);
                return Answer(status, answer);
            }
            catch (TimeoutException)
            {
                return Answer(404, Message("response not found"));
            }
        }

        // The request leg's own status is not read by the SDK: the outcome goes to the response leg.
        context.Response.Headers["x-csa-region"] = region;
        Slot(requestId).TrySetResult(MutedRegions.Contains(region)
            ? (408, null)
            : Handle(command, requestId, body, context.Request.Headers.Authorization.ToString()));
        return Results.Accepted();
    }

    private TaskCompletionSource<(int Status, JsonNode? Body)> Slot(string requestId)
        => _results.GetOrAdd(requestId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>Authenticates the caller, opens the envelope, runs the command and files the outcome in the log.</summary>
    private (int Status, JsonNode? Body) Handle(string command, string requestId, JsonObject body, string authorization)
    {
        Account? caller = null;
        var status = 200;
        JsonNode? answer, result = null;
        try
        {
            if (!_commands.TryGetValue(command, out var run))
                throw new CsaError(404, $"unknown command {command}");
            Activation? activation = null;
            lock (State.Sync)
            {
                if (!RawCommandNames.Contains(command))
                    activation = State.Activations.GetValueOrDefault((string?)body["activation_id"] ?? "")
                        ?? throw new CsaError(401, "unknown activation");
                caller = !AuthCommandNames.Contains(command) ? AuthCommands.Authenticate(this, authorization)
                    : activation != null ? State.Accounts.GetValueOrDefault(activation.AccountId)
                    : State.FindByHash((string?)body["account"]) ?? State.Accounts.GetValueOrDefault((string?)body["account_id"] ?? "")
                    // A reset asked for by email alone is for the account of the org named by that email.
                    ?? (command == "initiate_password_reset" && body["account_id"] == null
                        ? State.Accounts.Values.FirstOrDefault(a => !a.Deleted && AuthCommands.NamedByEmail(a, body)) ?? throw new CsaError(404, "no account with that email address")
                        : null);
                if (caller is not { Deleted: false })
                    throw new CsaError(401, "unknown account");
                if (!AuthCommandNames.Contains(command) && caller.GovernedUntil > DateTimeOffset.UtcNow)
                    throw new CsaError(429, caller.GovernanceMessage ?? "account is governed");
            }
            var payload = body;
            long? step = null;
            if (activation != null)
            {
                (var plaintext, step) = activation.Open(body);
                payload = JsonNode.Parse(plaintext) as JsonObject ?? throw new CsaError(400, "payload is not a JSON object");
            }
            result = run(new Call(this, State, caller, requestId, command), payload);
            answer = activation == null ? result : activation.Seal(requestId, (string)body["nonce"]!, step, result?.ToJsonString() ?? "{}");
        }
        catch (CsaError e)
        {
            status = e.Status;
            answer = Message(e.Message);
            if (status == 429 && caller?.GovernedUntil is { } until)
                answer["governance_delay"] = (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // A payload of the wrong shape is the caller's error, not the server's.
            (status, answer) = (400, Message(e.Message));
        }
        lock (State.Sync)
        {
            State.Log.Add(new LogEntry(requestId, command, caller?.Id, caller?.OrgId, DateTimeOffset.UtcNow, status, Count(result)));
        }
        return (status, answer);
    }

    private static int Count(JsonNode? result) => (result as JsonObject)?["count"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 1;

    private static JsonObject Message(string message) => new() { ["message"] = message };

    private static IResult Answer(int status, JsonNode? body)
        => body == null ? Results.StatusCode(status) : Results.Text(body.ToJsonString(), "application/json", statusCode: status);
}
