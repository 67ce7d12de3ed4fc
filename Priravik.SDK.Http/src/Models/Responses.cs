using System.Text.Json.Serialization;

namespace Priravik.SDK.Http.Models;

/// <summary>
/// The response envelope of a split exchange. Protected calls carry hex data with its integrity
/// fields; raw calls (activation, usage data, request log) carry a plain JSON string in
/// <see cref="Data"/>.
/// </summary>
internal sealed class CsaRawResponse
{
    [JsonPropertyName("data")]
    public string? Data { get; set; }

    [JsonPropertyName("data_hash")]
    public string? DataHash { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    /// <summary>The nonce of the request this answers.</summary>
    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }

    [JsonPropertyName("kem_ciphertext")]
    public string? KemCiphertext { get; set; }

    /// <summary>The TOTP step the server keyed the exchange with (T1 and T2 only).</summary>
    [JsonPropertyName("step")]
    public long? Step { get; set; }
}

/// <summary>The decrypted result of a split exchange and the region that served it.</summary>
internal sealed class CsaResponse<T>
{
    /// <summary>
    /// Annotated non-null as callers read it; it is still null when the body was JSON null or not
    /// valid for <typeparamref name="T"/>, which is why some callers check it.
    /// </summary>
    public T Data { get; init; } = default!;

    public string? CsaRegion { get; set; }
}

/// <summary>
/// The unparsed body of a raw split exchange. It converts to its body string, so callers can hand
/// it straight to a parser.
/// </summary>
internal sealed record SplitResponse(string Body, string? CsaRegion)
{
    public static implicit operator string(SplitResponse response) => response.Body;
}

/// <summary>The decrypted body of a get_api_token response.</summary>
internal sealed class TokenResponseData
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }
}
