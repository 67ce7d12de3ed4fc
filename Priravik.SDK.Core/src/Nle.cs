using System.Buffers.Binary;
using System.Security.Cryptography;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Crypto.Encoding;

namespace Priravik.SDK.Core;

/// <summary>
/// Arithmetic of NLE sums: every sum is taken modulo 2^exponent (exponent 1 to 64), so a ulong that
/// wraps at 2^64 stays correct once reduced.
/// </summary>
public static class Nle
{
    public static UInt128 Modulus(int exponent) =>
        exponent is >= 1 and <= 64
            ? UInt128.One << exponent
            : throw new ValidationException($"NLE exponent must be between 1 and 64, got {exponent}");

    public static ulong Reduce(ulong value, int exponent) => (ulong)(value % Modulus(exponent));

    /// <summary>The database sum less the key and control sums; the subtraction wraps at 2^64.</summary>
    public static ulong Recover(ulong databaseSum, ulong keySum, ulong controlSum, int exponent) =>
        Reduce(unchecked(databaseSum - keySum - controlSum), exponent);

    /// <summary>
    /// A key's 64-bit NLE value: the first 8 bytes (big-endian) of the SHA-256 of its bytes. The
    /// server's sum_keys adds these values, times their coefficients, modulo 2^64.
    /// </summary>
    public static ulong KeyValue(string keyHex) =>
        BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(HexEncoder.Decode(keyHex)));

    /// <summary>The control sum of one constant control material added to each of qty rows.</summary>
    public static ulong ControlSumConstant(string material, int exponent, int qty) =>
        Reduce(unchecked(KeyValue(material) * (ulong)qty), exponent);

    /// <summary>The control sum of one constant control material weighted by each row's coefficient.</summary>
    public static ulong ControlSumConstant(string material, int exponent, IEnumerable<ulong> coefficients) =>
        Reduce(unchecked(KeyValue(material) * coefficients.Aggregate(0UL, (sum, c) => unchecked(sum + c))), exponent);
}
