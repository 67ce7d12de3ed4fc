using System.Security.Cryptography;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Algorithms;

/// <summary>
/// Security G: AES-256-GCM under a key derived from the diversified key; the output is the 12-byte
/// random nonce, the ciphertext and the 16-byte tag.
/// </summary>
public static class AesGcmCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>The AES key, which also keys the value's checksum.</summary>
    public static byte[] DeriveCipherKey(byte[] diversifiedKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, diversifiedKey, 32, info: "aes-gcm"u8.ToArray());

    /// <summary>Material for the value's padding, kept apart from the cipher key.</summary>
    public static byte[] GetRandomMaterialFromKey(byte[] diversifiedKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, diversifiedKey, 32, info: "padding"u8.ToArray());

    public static byte[] Encrypt(byte[] data, byte[] diversifiedKey)
    {
        var output = new byte[NonceSize + data.Length + TagSize];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(DeriveCipherKey(diversifiedKey), TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), data, output.AsSpan(NonceSize, data.Length), output.AsSpan(NonceSize + data.Length));
        return output;
    }

    public static byte[] Decrypt(byte[] data, byte[] diversifiedKey)
    {
        if (data.Length < NonceSize + TagSize)
            throw new CryptoException("Decryption failed: value is shorter than its nonce and tag");
        var plaintext = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveCipherKey(diversifiedKey), TagSize);
        try
        {
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plaintext.Length), data.AsSpan(NonceSize + plaintext.Length), plaintext);
        }
        catch (CryptographicException ex)
        {
            throw new CryptoException("Decryption failed: AES-GCM authentication", ex);
        }
        return plaintext;
    }
}
