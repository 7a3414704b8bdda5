namespace RetailPOS.Application.DTOs;

/// <summary>One line on a legacy invoice, including its legacy item snapshot
/// (name/unit/tax) exactly as printed on the original invoice.</summary>
public record HistoricalInvoiceLineDto(
    string ProductCode,
    string ProductName,
    string UnitName,
    decimal Qty,
    decimal UnitPrice,
    decimal DiscountPct,
    decimal TaxPct,
    decimal LineTotal);

/// <summary>One debit/credit line of a legacy ledger batch.</summary>
public record HistoricalLedgerEntryDto(
    int Id,
    string BatchNo,
    string PartyType,
    string PartyCode,
    string? PartyName,
    DateTime EntryDate,
    string? Reference,
    string? Description,
    decimal Debit,
    decimal Credit);

/// <summary>A summary of one historical import batch (ledger or invoices).</summary>
public record HistoricalBatchDto(
    string BatchNo,
    string Kind,
    int Records,
    DateTime ImportedAt);

/// <summary>One table/concept the "reset data" scan reports on: what it holds
/// and how many rows a reset would delete, under the area of the program it belongs to.</summary>
public record DataResetGroupDto(
    string Key,
    string Title,
    string Description,
    int RowCount,
    bool IsMasterData,
    string Area);

/// <summary>Outcome of a data reset: which backup file was written and which
/// groups were cleared.</summary>
public record DataResetResultDto(
    string BackupFile,
    IReadOnlyList<string> GroupsRemoved,
    int RowsDeleted);
