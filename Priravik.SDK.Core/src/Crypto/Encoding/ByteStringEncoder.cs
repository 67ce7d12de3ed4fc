namespace Priravik.SDK.Crypto.Encoding;

/// <summary>
/// Writes bytes as a byte string: one character (U+0000 to U+00FF) per byte.
/// </summary>
public static class ByteStringEncoder
{
    public static string Encode(byte[] bytes) => System.Text.Encoding.Latin1.GetString(bytes);
}
