namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// Derives the account and password hashes the service expects in place of cleartext names and
    /// passwords.
    /// </summary>
    public interface IHashGenerator
    {
        string GenerateAccountHash(string orgId, string accountName);
        string GenerateEmailAccountHash(string orgId, string email);
        string GeneratePasswordHash(string accountHash, string cleartextPassword);
    }
}
