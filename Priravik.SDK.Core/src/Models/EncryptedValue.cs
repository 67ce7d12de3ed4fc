namespace Priravik.SDK.Core.Models;

/// <summary>
/// The parts of an encrypted value. A nomadic wrapper fills every field; a bare value only Data and,
/// with a checksum, Hmac.
/// </summary>
public class EncryptedValue
{
    public string? Version { get; init; }
    public string? KeyId { get; init; }
    public string? Security { get; init; }
    public string? Encoding { get; init; }
    public string? Protection { get; init; }
    public string? Crc { get; init; }
    public string Data { get; init; } = string.Empty;
    public string? Hmac { get; init; }
}
