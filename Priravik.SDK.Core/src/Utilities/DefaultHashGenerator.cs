using System.Security.Cryptography;
using System.Text;
using Priravik.SDK.Core.Interfaces;

namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Account hashes are the SHA-256 and password hashes the SHA-512 of their inputs, in lowercase
/// hex, so each passes the matching check in <see cref="HashGenerators"/>.
/// </summary>
public class DefaultHashGenerator : IHashGenerator
{
    public string GenerateAccountHash(string orgId, string accountName)
        => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(orgId + ":" + accountName)));

    /// <summary>
    /// Email addresses are compared without regard to case or surrounding spaces, so they are
    /// normalised before hashing.
    /// </summary>
    public string GenerateEmailAccountHash(string orgId, string email)
        => GenerateAccountHash(orgId, email.Trim().ToLowerInvariant());

    public string GeneratePasswordHash(string accountHash, string cleartextPassword)
        => Hex(SHA512.HashData(Encoding.UTF8.GetBytes(accountHash + cleartextPassword)));

    private static string Hex(byte[] hash) => Convert.ToHexStringLower(hash);
}
