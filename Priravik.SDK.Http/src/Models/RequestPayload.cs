using System.Text.Json.Serialization;

namespace Priravik.SDK.Http.Models;

/// <summary>
/// The request envelope of a split exchange: the protocol-protected payload plus the ids the
/// server needs to find the caller's activation keys and to file the result for the response POST.
/// </summary>
internal sealed class RequestPayload
{
    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    [JsonPropertyName("activation_id")]
    public string? ActivationId { get; set; }

    [JsonPropertyName("account")]
    public string? Account { get; set; }

    /// <summary>Hex of the payload: ciphertext and tag, or the plain JSON under R1.</summary>
    [JsonPropertyName("data")]
    public string? Data { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }

    [JsonPropertyName("kem_ciphertext")]
    public string? KemCiphertext { get; set; }
}
