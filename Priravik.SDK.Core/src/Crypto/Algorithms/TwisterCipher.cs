using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Priravik.SDK.Crypto.Algorithms;

/// <summary>
/// Security C: a length-preserving XOR keystream from a Mersenne Twister (MT19937) whose whole state is
/// drawn from the key, so the keystream depends on the key alone.
/// </summary>
public static class TwisterCipher
{
    private const int N = 624;

    public static byte[] Encrypt(byte[] data, byte[] key)
    {
        var seed = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, N * 4, info: "twister"u8.ToArray());
        var mt = new uint[N];
        for (var k = 0; k < N; k++)
            mt[k] = BinaryPrimitives.ReadUInt32LittleEndian(seed.AsSpan(4 * k));

        var output = new byte[data.Length];
        uint word = 0;
        for (int i = 0, next = N; i < data.Length; i++)
        {
            if (i % 4 == 0)
            {
                if (next == N)
                {
                    Twist(mt);
                    next = 0;
                }
                word = Temper(mt[next++]);
            }
            output[i] = (byte)(data[i] ^ (word >> (8 * (i % 4))));
        }
        return output;
    }

    /// <summary>XOR with the same keystream undoes the encryption.</summary>
    public static byte[] Decrypt(byte[] data, byte[] key) => Encrypt(data, key);

    private static void Twist(uint[] mt)
    {
        for (var k = 0; k < N; k++)
        {
            var y = (mt[k] & 0x80000000u) | (mt[(k + 1) % N] & 0x7FFFFFFFu);
            mt[k] = mt[(k + 397) % N] ^ (y >> 1) ^ ((y & 1) * 0x9908B0DFu);
        }
    }

    private static uint Temper(uint y)
    {
        y ^= y >> 11;
        y ^= (y << 7) & 0x9D2C5680u;
        y ^= (y << 15) & 0xEFC60000u;
        return y ^ (y >> 18);
    }
}
