/*
 * Contract for building the reports dashboard over a caller-chosen date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IReportService
{
    Task<ReportsDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
