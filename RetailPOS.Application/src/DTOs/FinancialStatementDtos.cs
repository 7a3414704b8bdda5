namespace RetailPOS.Application.DTOs;

/// <summary>
/// These are positional records, so reordering or inserting parameters changes the constructor and
/// Deconstruct signatures. Callers that pass arguments by position would then bind to the wrong
/// figure, with no compile error where the types match.
/// </summary>
public record AccountingKpiDto(decimal CashBook, decimal BankBalance, decimal ReceivablesTotal,
    decimal PayablesTotal, decimal EmployeeAdvances, decimal TotalExpenses, decimal NetProfit);

public record TrialBalanceRowDto(int Id, string Code, string Name, string Type, string NormalBalance,
    decimal TotalDebit, decimal TotalCredit, decimal Balance);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record TrialBalanceDto(DateTime FromDate, DateTime ToDate, decimal TotalDebit, decimal TotalCredit);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record AccountStatementLineDto(System.DateTime EntryDate, string VoucherNo, string? InvoiceNo,
    string Description, decimal Debit, decimal Credit, decimal RunningBalance);
#endif

/// <summary>
/// Value equality on this record compares Lines by reference, not element by element, so two
/// statements with equal lines in different list instances are unequal.
/// </summary>
public record AccountStatementDto(int PartyId, string PartyName, string? PartyCode, string? PartyPhone,
    string? PartyAddress, string? PartyVat, System.DateTime FromDate, System.DateTime ToDate,
    decimal OpeningBalance, System.Collections.Generic.IReadOnlyList<AccountStatementLineDto> Lines,
    decimal TotalDebit, decimal TotalCredit, decimal ClosingBalance);

public record BalanceSheetRowDto(string Side, int? AccountId, string Label, decimal Amount, bool IsSubtotal);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record BalanceSheetDto(DateTime AsOfDate, decimal TotalAssets, decimal TotalLiabilitiesEquity);
#endif

public record ProfitLossRowDto(int AccountId, string Label, decimal Amount);

public record ProfitLossDto(DateTime FromDate, DateTime ToDate, decimal TotalRevenue, decimal CostOfSales,
    decimal GrossProfit, decimal TotalExpenses, decimal NetProfit);

public record BankReconciliationLineDto(int LineId, System.DateTime LineDate, string? Description,
    string? Reference, decimal Debit, decimal Credit, bool IsReconciled);

/// <summary>
/// Value equality compares UnreconciledLines by reference, so equal line contents in separate lists
/// do not make two results equal.
/// </summary>
public record BankReconciliationResultDto(int BankAccountId, System.DateTime StatementDate,
    decimal StatementBalance, decimal BookBalance, decimal UnreconciledDifference,
    System.Collections.Generic.IReadOnlyList<BankReconciliationLineDto> UnreconciledLines);

public record ReconcileBankLineDto(int LineId, string? Reference);
