namespace RetailPOS.Application.DTOs;

/// <summary>
/// One day on the cash book — the cash account's position and its two
/// sides: what came in and what went out (daily closing sheet).
/// </summary>
public record CashBookDayDto(
    DateTime Day, decimal Opening, decimal In, decimal Out, decimal Closing);

/// <summary>One bank-account statement line, with whether and when it
/// was cleared.</summary>
public record BankLineDto(
    int LineId, DateTime Date, string? VoucherNo, string? Description,
    decimal In, decimal Out, bool Cleared, DateTime? ClearedOn);

/// <summary>What is owed to one supplier, with the age of the debt.</summary>
public record SupplierDueDto(
    int SupplierId, string SupplierName, int Invoices, decimal Due,
    DateTime OldestDate, DateTime DueBy, bool Overdue);

/// <summary>The safe held by the station — drops, pickups, deposits,
/// the balance now, and recent register movements.</summary>
public record SafeSummaryDto(
    decimal Drops, decimal Pickups, decimal Deposits, decimal Balance,
    IReadOnlyList<StationRegisterDto> Recent);

/// <summary>One day's income against what it cost plus expenses
/// (monthly P&amp;L).</summary>
public record DailyProfitDto(
    DateTime Day, decimal Income, decimal CostAndExpenses, decimal Profit);
