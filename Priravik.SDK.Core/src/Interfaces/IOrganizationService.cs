/*
 * Declares the asynchronous organization-level operations: reading an organization and its tree,
 * updating it, reading and updating scrub and SIEM settings, and reading cluster health. Each
 * method takes an optional cancellation token.
 */
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    public interface IOrganizationService
    {
        Task<GetOrganizationResponse> GetOrganizationAsync(GetOrganizationParams parameters, CancellationToken ct = default);
        Task<GetOrgTreeResponse> GetOrgTreeAsync(GetOrgTreeParams parameters, CancellationToken ct = default);
        Task UpdateOrganizationAsync(UpdateOrganizationParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Unlike the other getters, this one's parameters may be omitted and default to null. The
        /// two settings updates return the resulting settings object rather than a bare Task.
        /// </summary>
        Task<ScrubSettings> GetScrubSettingsAsync(GetScrubSettingsParams? parameters = null, CancellationToken ct = default);
        Task<ScrubSettings> UpdateScrubSettingsAsync(UpdateScrubSettingsParams parameters, CancellationToken ct = default);
        Task<SiemSettings> GetSiemSettingsAsync(CancellationToken ct = default);
        Task<SiemSettings> UpdateSiemSettingsAsync(UpdateSiemSettingsParams parameters, CancellationToken ct = default);
        Task<ClusterHealthResponse> GetClusterHealthAsync(CancellationToken ct = default);
    }
}
