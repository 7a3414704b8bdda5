/*
 * Fetches one reports dashboard for a from–to date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IReportApiClient
{
    Task<ReportsDashboardDto> GetDashboardAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default);
}
