using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Financial statements (profit and loss, balance sheet, trial balance, the
/// statement tree with its entries and print data, cash flow) and aging reports.
/// </summary>
public interface IFinancialReportService
{
    /// <summary>Profit &amp; Loss for a period.</summary>
    Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Balance sheet as of a date.</summary>
    Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>Trial balance as of a date.</summary>
    Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>
    /// The Financial Statements hierarchy for the
    /// <paramref name="fromDate"/>..<paramref name="toDate"/> period.
    /// <paramref name="scopeId"/> 0 is the standard company statement.
    /// </summary>
    Task<StatementTreeDto> GetStatementTreeAsync(StatementKind kind, DateTime fromDate, DateTime toDate, int scopeId = 0, CancellationToken ct = default);

    /// <summary>
    /// Paginated entries for one node of a Financial Statements tree;
    /// <paramref name="skip"/>/<paramref name="take"/> page the listed entries.
    /// </summary>
    Task<StatementEntriesPageDto> GetStatementEntriesAsync(StatementKind kind, string nodeKey, DateTime fromDate, DateTime toDate, int skip, int take, int scopeId = 0, CancellationToken ct = default);

    /// <summary>
    /// The Financial Statements tree for the statement print/preview dialog,
    /// in the requested grouping pattern.
    /// </summary>
    Task<StatementPrintDataDto> GetStatementPrintDataAsync(StatementKind kind, DateTime fromDate, DateTime toDate, StatementPrintPattern pattern, int scopeId = 0, CancellationToken ct = default);

    /// <summary>Render the print dialog's data to a PDF.</summary>
    byte[] RenderStatementPdf(StatementPrintDataDto data, StatementPrintRequestDto request);

    /// <summary>Render the print dialog's data to per-page images for the screen preview.</summary>
    IReadOnlyList<byte[]> RenderStatementPreview(StatementPrintDataDto data, StatementPrintRequestDto request);

    /// <summary>Cash-flow statement for a period.</summary>
    Task<CashFlowStatementDto> GetCashFlowStatementAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Receivables aging as of a date.</summary>
    Task<AgingReportDto> GetReceivablesAgingAsync(DateTime asOfDate, CancellationToken ct = default);

    /// <summary>Payables aging as of a date.</summary>
    Task<AgingReportDto> GetPayablesAgingAsync(DateTime asOfDate, CancellationToken ct = default);
}
