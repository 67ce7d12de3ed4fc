using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// Contract for client activation, API tokens and password reset.
    /// </summary>
    public interface IAuthService
    {
        /// <summary>
        /// Exchanges a fresh ML-KEM key pair for the protocol keys, stores them and clears the token.
        /// </summary>
        Task<ActivateClientResponse> ActivateClientAsync(CancellationToken ct = default);
        /// <summary>
        /// Always fetches a new token, even when the current one has not expired.
        /// </summary>
        Task GetApiTokenAsync(CancellationToken ct = default);
        /// <summary>
        /// Clears the protocol keys once the reset is confirmed, so the client must activate again.
        /// </summary>
        Task ConfirmPasswordResetAsync(ConfirmPasswordResetParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Only for accounts named by an email address.
        /// </summary>
        Task InitiatePasswordResetAsync(InitiatePasswordResetParams parameters, CancellationToken ct = default);
    }
}
