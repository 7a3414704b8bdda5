/*
 * Contract for a VAT summary over a caller-supplied date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IVatReportService
{
    Task<VatSummaryDto> GetVatSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
