using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the VAT report service.
/// </summary>
public class DirectVatReportApiClient : IVatReportApiClient
{
    private readonly IVatReportService _service;

    public DirectVatReportApiClient(IVatReportService service) => _service = service;

    public Task<VatSummaryDto> GetVatSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetVatSummaryAsync(fromDate, toDate, ct);
}
