/*
 * Declares the asynchronous operations for administering accounts and organizations. Each one
 * takes either a parameter object or a single account id, and each accepts an optional
 * cancellation token. Grants and revokes come in pairs that share one parameter type. Queries
 * return typed responses, while adds of accounts, updates, grants and revokes complete with no
 * result.
 */
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// Contract for account and organization administration.
    /// </summary>
    public interface IAdminService
    {
        Task AddAccountAsync(AddAccountParams parameters, CancellationToken ct = default);
        Task<GetAccountsResponse> GetAccountsAsync(GetAccountsParams parameters, CancellationToken ct = default);
        Task<GetAccountTreeResponse> GetAccountTreeAsync(GetAccountTreeParams parameters, CancellationToken ct = default);
        /// <summary>
        /// This query and the next return the same response type; this one is keyed by the
        /// grantee's account id, the next by the grantor's.
        /// </summary>
        Task<GetSharedAccountsResponse> GetSharedAccountsGrantedToAsync(string granteeAccountId, CancellationToken ct = default);
        Task<GetSharedAccountsResponse> GetSharedAccountsGrantedByAsync(string grantorAccountId, CancellationToken ct = default);
        Task<GetSharedOrgsResponse> GetSharedOrgsAsync(GetSharedOrgsParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Returns null when the response carries no body.
        /// </summary>
        Task<DeleteAccountResponse?> DeleteAccountAsync(string accountId, CancellationToken ct = default);
        Task UpdateAccountAsync(UpdateAccountParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Takes the same parameter type as the revoke that follows, so one object can describe
        /// both a grant and its later revoke.
        /// </summary>
        Task GrantAccountAccessAsync(AccountGrantsParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Ignores StartsOn and ExpiresOn.
        /// </summary>
        Task RevokeAccountAccessAsync(AccountGrantsParams parameters, CancellationToken ct = default);
        Task GrantOrgAccessAsync(OrgGrantsParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Ignores StartsOn and ExpiresOn.
        /// </summary>
        Task RevokeOrgAccessAsync(OrgGrantsParams parameters, CancellationToken ct = default);
        Task<AddOrgResult> AddOrgAsync(AddOrgParams parameters, CancellationToken ct = default);
        Task<TransferAccountResult> TransferAccountAsync(TransferAccountParams parameters, CancellationToken ct = default);
        Task<GovernResponse> GovernAsync(GovernParams parameters, CancellationToken ct = default);
    }
}
