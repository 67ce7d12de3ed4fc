using Priravik.SDK.Core.Delegates;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;

namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// The SDK instance as the services and DI callers see it: configuration, session state, storage
    /// and every service.
    /// </summary>
    public interface ICy4SDK
    {
        SdkConfig Config { get; }
        SdkState State { get; }
        StorageService StorageService { get; }
        IHashGenerator HashGenerator { get; }
        IAuthService Auth { get; }
        IKeyService Keys { get; }
        ICryptoService Crypto { get; }
        IAdminService Admin { get; }
        IOrganizationService Organization { get; }
        IReportingService Reporting { get; }
        string? ControlKey { get; set; }
        string? KeyCacheEncryptionKeyId { get; set; }
        DiversifyFn? DiversifyFn { get; set; }
        /// <summary>
        /// Settable, since a table stream's embedded schema is kept here once read.
        /// </summary>
        Schema? Schema { get; set; }
        Task EnsureAuthorizedAsync(CancellationToken ct = default);
        /// <summary>
        /// With force set, a new token is fetched even if the current one is still valid.
        /// </summary>
        Task EnsureAuthorizedAsync(bool force, CancellationToken ct = default);
        string? CsaVersion();
        bool Supports(string command);
        TokenInfo? GetTokenInfo();
        void SaveConfig();
    }
}
