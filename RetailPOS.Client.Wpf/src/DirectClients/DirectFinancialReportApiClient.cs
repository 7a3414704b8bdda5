/*
 * Serves financial statements and reports to the desktop client by sending each call to the
 * financial report service in the same process, with no conversion of arguments or results.
 * Statement printing takes two steps. First, GetStatementPrintDataAsync fetches a
 * StatementPrintDataDto. The caller then passes that DTO, together with a print request, to
 * RenderStatementPdf or RenderStatementPreview. Both render methods are synchronous, so they hold
 * the calling thread until the service returns the bytes.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectFinancialReportApiClient : IFinancialReportApiClient
{
    private readonly IFinancialReportService _service;

    public DirectFinancialReportApiClient(IFinancialReportService service)
    {
        _service = service;
    }

    public Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetProfitAndLossAsync(fromDate, toDate, ct);

    public Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default)
        => _service.GetBalanceSheetAsync(asOfDate, ct);

    public Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default)
        => _service.GetTrialBalanceAsync(asOfDate, ct);

    /// <summary>
    /// When the caller omits scopeId, 0 is forwarded; the service decides what that value selects.
    /// </summary>
    public Task<StatementTreeDto> GetStatementTreeAsync(
        StatementKind kind,
        DateTime fromDate,
        DateTime toDate,
        int scopeId = 0,
        CancellationToken ct = default)
        => _service.GetStatementTreeAsync(kind, fromDate, toDate, scopeId, ct);

    /// <summary>
    /// nodeKey, skip and take are forwarded unchanged, so no paging bounds are checked here, and a
    /// negative or zero take reaches the service as given.
    /// </summary>
    public Task<StatementEntriesPageDto> GetStatementEntriesAsync(
        StatementKind kind,
        string nodeKey,
        DateTime fromDate,
        DateTime toDate,
        int skip,
        int take,
        int scopeId = 0,
        CancellationToken ct = default)
        => _service.GetStatementEntriesAsync(kind, nodeKey, fromDate, toDate, skip, take, scopeId, ct);

    public Task<StatementPrintDataDto> GetStatementPrintDataAsync(
        StatementKind kind,
        DateTime fromDate,
        DateTime toDate,
        StatementPrintPattern pattern,
        int scopeId = 0,
        CancellationToken ct = default)
        => _service.GetStatementPrintDataAsync(kind, fromDate, toDate, pattern, scopeId, ct);

    /// <summary>
    /// The data argument is expected to come from GetStatementPrintDataAsync. Because there is no
    /// await, calling this method from the UI thread blocks the UI until rendering finishes.
    /// </summary>
    public byte[] RenderStatementPdf(StatementPrintDataDto data, StatementPrintRequestDto request)
        => _service.RenderStatementPdf(data, request);

    /// <summary>
    /// Like RenderStatementPdf, this runs synchronously on the caller's thread and returns the
    /// service's list of byte arrays as it is.
    /// </summary>
    public IReadOnlyList<byte[]> RenderStatementPreview(StatementPrintDataDto data, StatementPrintRequestDto request)
        => _service.RenderStatementPreview(data, request);

    public Task<CashFlowStatementDto> GetCashFlowStatementAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetCashFlowStatementAsync(fromDate, toDate, ct);

    public Task<AgingReportDto> GetReceivablesAgingAsync(DateTime asOfDate, CancellationToken ct = default)
        => _service.GetReceivablesAgingAsync(asOfDate, ct);

    public Task<AgingReportDto> GetPayablesAgingAsync(DateTime asOfDate, CancellationToken ct = default)
        => _service.GetPayablesAgingAsync(asOfDate, ct);
}
