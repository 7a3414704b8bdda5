using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Read-only financial reports: profit and loss, balance sheet, trial balance, cash flow,
/// statement drilldown and printing, and receivables/payables aging.
/// </summary>
public interface IFinancialReportService
{
    /// <summary>
    /// Covers a from..to period, unlike the balance sheet and trial balance, which are taken as of
    /// one date.
    /// </summary>
    Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>As of inclusive date.</summary>
    Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>As of inclusive date.</summary>
    Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>
    /// Compact statement-structure drilldown.
    /// </summary>
    Task<StatementTreeDto> GetStatementTreeAsync(StatementKind kind, DateTime fromDate, DateTime toDate, int scopeId = 0, CancellationToken ct = default);

    /// <summary>
    /// One page of the journal entries behind a statement node.
    /// </summary>
    Task<StatementEntriesPageDto> GetStatementEntriesAsync(
        StatementKind kind,
        string nodeKey,
        DateTime fromDate,
        DateTime toDate,
        int skip,
        int take,
        int scopeId = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Print-only data for a statement.
    /// </summary>
    Task<StatementPrintDataDto> GetStatementPrintDataAsync(
        StatementKind kind,
        DateTime fromDate,
        DateTime toDate,
        StatementPrintPattern pattern,
        int scopeId = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Synchronous. It takes data already fetched by GetStatementPrintDataAsync rather than loading
    /// it.
    /// </summary>
    byte[] RenderStatementPdf(StatementPrintDataDto data, StatementPrintRequestDto request);
    /// <summary>
    /// Takes the same inputs as RenderStatementPdf, but returns a list of byte arrays for preview
    /// instead of one file.
    /// </summary>
    IReadOnlyList<byte[]> RenderStatementPreview(StatementPrintDataDto data, StatementPrintRequestDto request);

    /// <summary>
    /// Like profit and loss, this is a period statement over from..to rather than an as-of
    /// snapshot.
    /// </summary>
    Task<CashFlowStatementDto> GetCashFlowStatementAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Receivables aging as of <paramref name="asOfDate"/> (inclusive, like the balance sheet).
    /// </summary>
    Task<AgingReportDto> GetReceivablesAgingAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>Payables aging as of <paramref name="asOfDate"/>; same rules as receivables.</summary>
    Task<AgingReportDto> GetPayablesAgingAsync(DateTime asOfDate, CancellationToken ct = default);
}
