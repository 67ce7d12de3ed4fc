namespace Priravik.SDK.Core.Delegates;

/// <summary>
/// Derives the key that encrypts or decrypts one value from the raw CSA key and the context of
/// the call; it replaces the built-in control-key diversification.
/// </summary>
public delegate Task<byte[]> DiversifyFn(byte[] key, DiversifyContext context);

/// <summary>
/// What a value is encrypted under. The levels are carried in their wire form, the same strings a
/// nomadic value records, so a value diversifies to the same key on both sides.
/// </summary>
public class DiversifyContext
{
    public string? KeyId { get; init; }
    public string Security { get; init; } = string.Empty;
    public string Encoding { get; init; } = string.Empty;
    public string Protection { get; init; } = string.Empty;

    /// <summary>
    /// The nomadic wrapper version, or null for a value that is not nomadic.
    /// </summary>
    public string? NomadicVersion { get; init; }
}
