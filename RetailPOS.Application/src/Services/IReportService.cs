/*
 * Declares one asynchronous read of a dashboard over a date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IReportService
{
    Task<ReportsDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
