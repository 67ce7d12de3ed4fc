/*
 * Declares asynchronous reporting queries for usage data, request logs and billing reports;
 * billing parameters may be omitted and default to null.
 */
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    public interface IReportingService
    {
        Task<UsageDataResponse> GetUsageDataAsync(UsageDataParams parameters, CancellationToken ct = default);
        Task<RequestLogResponse> GetRequestLogAsync(RequestLogParams parameters, CancellationToken ct = default);
        Task<BillingReport> GetBillingReportAsync(GetBillingReportParams? parameters = null, CancellationToken ct = default);
    }
}
