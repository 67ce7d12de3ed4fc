using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Constants;

/// <summary>
/// The cipher a value is encrypted with: S is AES-SIV, C the keystream cipher, A the one-time pad of
/// ALE keys and G AES-256-GCM. None and High are other names for C and G.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SecurityLevel>))]
public enum SecurityLevel
{
    S,
    C,
    A,
    G,
    None = C,
    High = G
}

/// <summary>
/// How a key is used across values. CLE (A) and RLE (B) keep a key for a column or row; ALE (C) and E
/// use a fresh key per value. The numbers are the wire values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProtectionLevel>))]
public enum ProtectionLevel
{
    CLE = 0,
    ALE = 1,
    RLE = 2,
    E = 3,
    A = CLE,
    C = ALE,
    B = RLE,
    Standard = E
}

/// <summary>
/// How ciphertext bytes are written as text: H as lowercase hex, None as one character per byte.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EncodingType>))]
public enum EncodingType
{
    None,
    H
}
