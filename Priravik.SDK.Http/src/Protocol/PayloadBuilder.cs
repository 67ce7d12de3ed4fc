using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// JSON in and out of the wire, over the source-generated <see cref="CoreJsonContext"/> and
/// <see cref="SdkJsonContext"/>; a type registered in neither is refused.
/// </summary>
internal static class PayloadBuilder
{
    private static readonly JsonSerializerOptions Options = new()
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(CoreJsonContext.Default, SdkJsonContext.Default),
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The body of the response POST, which fetches the result filed under the request id.</summary>
    public static JsonObject BuildResponsePayload(string requestId, string? activationId) => new()
    {
        ["request_id"] = requestId,
        ["activation_id"] = activationId,
    };

    public static StringContent ToJsonContent<T>(T value)
        => new(Serialize(value), Encoding.UTF8, "application/json");

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, TypeInfo<T>());

    public static JsonNode? ToJsonNode<T>(T value) => JsonSerializer.SerializeToNode(value, TypeInfo<T>());

    /// <summary>
    /// Text that is not valid JSON for <typeparamref name="T"/> gives the default value, so callers
    /// treat a garbled body or cache entry like a missing one.
    /// </summary>
    public static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize(json, TypeInfo<T>());
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static JsonTypeInfo<T> TypeInfo<T>() => (JsonTypeInfo<T>)Options.GetTypeInfo(typeof(T));
}
