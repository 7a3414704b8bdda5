/*
 * Immutable positional records that carry report results (trial balance lines and totals, cash
 * flow statement figures, and per-party aging buckets) without any calculation or validation of
 * their own.
 */
namespace RetailPOS.Application.DTOs;

// ── Trial Balance ─────────────────────────────────────────────────────────────
public record TrialBalanceLineDto(
    string AccountCode,
    string AccountName,
    string AccountType,
    decimal Debit,
    decimal Credit);

/// <summary>
/// TotalDebit, TotalCredit and IsBalanced are stored exactly as the caller supplies them, so the
/// record does not check that they match the sums of Lines.
/// </summary>
public record TrialBalanceDto(
    DateTime AsOfDate,
    IReadOnlyList<TrialBalanceLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit,
    bool IsBalanced);

// ── Cash Flow Statement ───────────────────────────────────────────────────────
public record CashFlowStatementDto(
    DateTime FromDate,
    DateTime ToDate,
    decimal OpeningCashAndBankBalance,
    decimal CashFromCustomers,
    decimal CashSalesDirect,
    decimal CashPaidToSuppliers,
    decimal CashPaidForSalaries,
    decimal CashPaidForExpenses,
    decimal OtherCashMovements,
    decimal NetCashFromOperations,
    decimal ClosingCashAndBankBalance,
    bool Reconciles);

// ── Aging ─────────────────────────────────────────────────────────────────────
public record AgingLineDto(
    int PartyId,
    string PartyName,
    decimal Current,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90Days,
    decimal Total);
