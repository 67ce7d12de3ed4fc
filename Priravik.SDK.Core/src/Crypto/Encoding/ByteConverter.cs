using System.Text;
using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Encoding;

/// <summary>
/// Converts between text and bytes: plaintext as UTF-8, ciphertext in the form an
/// <see cref="EncodingType"/> value names.
/// </summary>
public static class ByteConverter
{
    // Strict, so that text holding a lone surrogate is refused rather than silently altered.
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] FromUtf8(string text)
    {
        try
        {
            return StrictUtf8.GetBytes(text);
        }
        catch (EncoderFallbackException)
        {
            throw new ValidationException("Text cannot be encoded as UTF-8", ErrorCodes.Cy4UnencodableText);
        }
    }

    public static string ToUtf8(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

    public static string BytesToString(string encoding, byte[] bytes) =>
        encoding.ParseEncodingType() == EncodingType.H ? HexEncoder.Encode(bytes) : ByteStringEncoder.Encode(bytes);

    public static byte[] StringToBytes(string encoding, string text)
    {
        if (encoding.ParseEncodingType() == EncodingType.H)
            return HexEncoder.Decode(text);
        // A character above U+00FF cannot stand for one byte.
        if (text.Any(c => c > '\u00FF'))
            throw new ValidationException("Text holds a character that is not a byte", ErrorCodes.Cy4UnencodableText);
        return System.Text.Encoding.Latin1.GetBytes(text);
    }
}
