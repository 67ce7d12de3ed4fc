using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// Contract for key lifecycle calls; every method except EvictCachedKeys is asynchronous and
    /// takes a cancellation token defaulting to none.
    /// </summary>
    public interface IKeyService
    {
        Task<CreateKeysResponse> CreateAsync(CreateKeysParams parameters, CancellationToken ct = default);
        Task<CreateKeysResponse> CreateBulkAsync(CreateKeysParams parameters, CancellationToken ct = default);
        /// <summary>
        /// When validateHash is true the fetched keys are checked against their hashes; it defaults
        /// to false.
        /// </summary>
        Task<GetKeysResponse> GetKeysByKeyIdsAsync(List<string> keyIds, bool validateHash = false, CancellationToken ct = default);
        Task<GetKeysResponse> GetKeysByAccountIdAsync(string accountId, bool validateHash = false, CancellationToken ct = default);
        Task<GetKeysResponse> GetKeysByAccountIdsAsync(List<string> accountIds, bool validateHash = false, CancellationToken ct = default);
        Task<GetKeyAttributesResponse> GetAttributesByKeyIdsAsync(List<string> keyIds, CancellationToken ct = default);
        Task<GetKeyAttributesResponse> GetAttributesByAccountIdAsync(string accountId, CancellationToken ct = default);
        Task<GetKeyAttributesResponse> GetAttributesByAccountIdsAsync(List<string> accountIds, CancellationToken ct = default);
        /// <summary>
        /// Returns no response body, so a caller needing the updated keys must fetch them again.
        /// </summary>
        Task UpdateAsync(UpdateKeysParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Removes the given keys from the local key cache used by hashed
        /// (t2/q1) encryption. A key is cached the first time it is encrypted
        /// or fetched via <see cref="GetKeysByKeyIdsAsync"/>, so call this
        /// after <see cref="UpdateAsync"/> (or whenever a key's value is known
        /// to have changed outside this client) to avoid hashed encryption
        /// using a stale key value. Raw-key (h1/t1/r1) encryption always
        /// fetches live and is unaffected by the cache.
        /// </summary>
        void EvictCachedKeys(IEnumerable<string> keyIds);
        Task<DeleteKeysResponse> DeleteAsync(List<string> keyIds, CancellationToken ct = default);
        Task<RestoreKeysResponse> RestoreAsync(List<string> keyIds, CancellationToken ct = default);
        Task<PurgeKeysResponse> PurgeAsync(List<string> keyIds, CancellationToken ct = default);
        /// <summary>
        /// Deleted keys are the ones RestoreAsync can bring back or PurgeAsync can remove.
        /// </summary>
        Task<DeletedKeysResponse> GetDeletedAsync(GetDeletedKeysParams parameters, CancellationToken ct = default);
        Task<AccessPathsResponse> GetAccessPathsAsync(GetAccessPathsParams parameters, CancellationToken ct = default);
        Task<KeyStatsResponse> GetStatsAsync(CancellationToken ct = default);
        /// <summary>
        /// The summed result is what the NleDecryptAsync overloads take as databaseSum.
        /// </summary>
        Task<SumKeysResponse> SumKeysAsync(SumKeysParams parameters, CancellationToken ct = default);

        /// <summary>
        /// Decrypts a homomorphically-summed ciphertext that was encrypted with
        /// <c>SdkParams.Nle = NleMode.Brp</c>, using the supplied key IDs together
        /// with exponent <paramref name="exponent"/>.
        /// </summary>
        Task<ulong> NleDecryptAsync(ulong databaseSum, List<string> keyIds, int exponent, CancellationToken ct = default);

        /// <summary>
        /// Decrypts a homomorphically-summed ciphertext under a specific
        /// NLE component selected by <paramref name="control"/>.
        /// <para>
        /// Pass <paramref name="coefficients"/> = the per-key
        /// <c>nle_private_offset</c> (used only by <see cref="NleControl.Private"/>).
        /// </para>
        /// </summary>
        Task<ulong> NleDecryptAsync(ulong databaseSum, List<string> keyIds, int exponent, NleControl control, List<ulong>? coefficients = null, CancellationToken ct = default);
    }
}
