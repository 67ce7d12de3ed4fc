/*
 * Encrypts deterministically in three steps. One HKDF step splits the diversified key into a CMAC
 * key and a CTR key, S2V computes a 16-byte synthetic IV from the plaintext with CMAC, and AES-CTR
 * started from that IV encrypts the data. Decrypt runs the steps in reverse and keeps the result
 * only when the IV recomputed from the recovered plaintext matches the stored one. No state is
 * kept between calls.
 */
using System.Security.Cryptography;
using AesUtilities = Org.BouncyCastle.Crypto.AesUtilities;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Priravik.SDK.Core.Exceptions;

namespace Priravik.SDK.Crypto.Algorithms;

/// <summary>
/// Security S: AES-256-SIV (RFC 5297) without associated data. Deterministic, so the same value under
/// the same key gives the same output; the synthetic IV authenticates the value.
/// </summary>
public static class SivCipher
{
    public static byte[] Encrypt(byte[] data, byte[] key)
    {
        var (macKey, ctrKey) = SplitKey(key);
        var iv = S2V(macKey, data);
        // The output is the IV followed by ciphertext of the data's length, so 5 bytes in give 21
        // bytes out.
        return [.. iv, .. Ctr(ctrKey, iv, data)];
    }

    public static byte[] Decrypt(byte[] data, byte[] key)
    {
        if (data.Length < 16)
            throw new CryptoException("Decryption failed: value is shorter than its SIV");
        var (macKey, ctrKey) = SplitKey(key);
        var iv = data[..16];
        // The plaintext has to be recovered before it can be checked, because the IV is a MAC over
        // the plaintext, not over the ciphertext.
        var plaintext = Ctr(ctrKey, iv, data[16..]);
        if (!CryptographicOperations.FixedTimeEquals(iv, S2V(macKey, plaintext)))
            throw new CryptoException("Decryption failed: SIV authentication");
        return plaintext;
    }

    private static (byte[] MacKey, byte[] CtrKey) SplitKey(byte[] key)
    {
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 64, info: "siv"u8.ToArray());
        return (keys[..32], keys[32..]);
    }

    private static byte[] S2V(byte[] key, byte[] data)
    {
        var d = Cmac(key, new byte[16]);
        byte[] t;
        if (data.Length >= 16)
        {
            // For long data, D is XORed into the last 16 bytes of a copy, so the caller's array is
            // left untouched.
            t = (byte[])data.Clone();
            for (var i = 0; i < 16; i++)
                t[t.Length - 16 + i] ^= d[i];
        }
        else
        {
            // Short data goes onto doubled D and is followed by the 0x80 marker. Empty data gives
            // Dbl(D) with its first byte XORed by 0x80.
            t = Dbl(d);
            for (var i = 0; i < data.Length; i++)
                t[i] ^= data[i];
            t[data.Length] ^= 0x80;
        }
        return Cmac(key, t);
    }

    private static byte[] Dbl(byte[] block)
    {
        var result = new byte[16];
        for (var i = 0; i < 16; i++)
            result[i] = (byte)((block[i] << 1) | (i < 15 ? block[i + 1] >> 7 : 0));
        if ((block[0] & 0x80) != 0)
            result[15] ^= 0x87;
        return result;
    }

    private static byte[] Cmac(byte[] key, byte[] data)
    {
        var mac = new CMac(AesUtilities.CreateEngine());
        mac.Init(new KeyParameter(key));
        mac.BlockUpdate(data, 0, data.Length);
        var output = new byte[16];
        mac.DoFinal(output, 0);
        return output;
    }

    private static byte[] Ctr(byte[] key, byte[] iv, byte[] data)
    {
        // RFC 5297 clears the top bit of the last two 32-bit words of the IV before counting.
        var counter = (byte[])iv.Clone();
        // Only the clone is changed, because Encrypt still prepends iv and Decrypt still compares
        // it.
        counter[8] &= 0x7F;
        counter[12] &= 0x7F;
        var cipher = CipherUtilities.GetCipher("AES/CTR/NoPadding");
        cipher.Init(true, new ParametersWithIV(new KeyParameter(key), counter));
        return cipher.DoFinal(data);
    }
}
