using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the Finance Reports module (P&amp;L, Balance Sheet, Trial Balance,
/// statement tree, cashflow, aging).
/// </summary>
public interface IFinancialReportApiClient
{
    Task<ProfitAndLossDto> GetProfitAndLossAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// The balance sheet and trial balance are taken at a single point in time; the P&amp;L and
    /// cash flow cover a from–to period.
    /// </summary>
    Task<BalanceSheetDto> GetBalanceSheetAsync(
        DateTime asOfDate, CancellationToken ct = default);

    Task<TrialBalanceDto> GetTrialBalanceAsync(
        DateTime asOfDate, CancellationToken ct = default);

    /// <summary>
    /// Drilldown tree rooted by <paramref name="kind"/> — the GL-account hierarchy
    /// (P&amp;L, Balance Sheet) or the transaction-type breakdown (Cash Flow) for a period.
    /// <paramref name="scopeId"/> filters to a customer (receivables), supplier
    /// (payables) or product category.
    /// </summary>
    Task<StatementTreeDto> GetStatementTreeAsync(
        StatementKind kind, DateTime fromDate, DateTime toDate,
        int scopeId = 0, CancellationToken ct = default);

    /// <summary>
    /// Underlying journal entries for the tree node identified by <paramref name="nodeKey"/>
    /// (the key returned in <see cref="StatementLineDto.Key"/>).
    /// </summary>
    Task<StatementEntriesPageDto> GetStatementEntriesAsync(
        StatementKind kind, string nodeKey, DateTime fromDate, DateTime toDate,
        int skip, int take, int scopeId = 0, CancellationToken ct = default);

    /// <summary>
    /// The whole tree for a period flattened into the exact rows of a prebuilt print
    /// pattern. The composition of every scoped pattern comes from the server.
    /// </summary>
    Task<StatementPrintDataDto> GetStatementPrintDataAsync(
        StatementKind kind, DateTime fromDate, DateTime toDate,
        StatementPrintPattern pattern, int scopeId = 0, CancellationToken ct = default);

    /// <summary>PDF rendering of a statement, honouring every print-customization option.</summary>
    byte[] RenderStatementPdf(StatementPrintDataDto data, StatementPrintRequestDto request);

    /// <summary>PNG page previews of the same layout the PDF uses.</summary>
    IReadOnlyList<byte[]> RenderStatementPreview(StatementPrintDataDto data, StatementPrintRequestDto request);

    Task<CashFlowStatementDto> GetCashFlowStatementAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Aging buckets are measured from asOfDate.
    /// </summary>
    Task<AgingReportDto> GetReceivablesAgingAsync(
        DateTime asOfDate, CancellationToken ct = default);

    Task<AgingReportDto> GetPayablesAgingAsync(
        DateTime asOfDate, CancellationToken ct = default);
}
