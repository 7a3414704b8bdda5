/*
 * Immutable records that carry account data, bank account choices, new-account input, ledger lines
 * and ledger totals.
 */
namespace RetailPOS.Application.DTOs;

public record AccountDto(
    int Id,
    string Code,
    string Name,
    string AccountType,
    int? ParentAccountId,
    string? ParentAccountName,
    bool IsSystemAccount,
    bool IsActive
);

public record BankAccountOptionDto(
    int Id,
    string Code,
    string Name,
    bool IsDefault
);

/// <summary>
/// OpeningBalance defaults to 0 and OpeningDate to null, so callers can leave out both trailing
/// arguments.
/// </summary>
public record CreateAccountDto(
    string Code,
    string Name,
    string AccountType,
    int? ParentAccountId,
    bool IsActive,
    decimal OpeningBalance = 0,
    DateTime? OpeningDate = null
);

/// <summary>
/// Each ledger line carries its own RunningBalance beside separate Debit and Credit amounts.
/// </summary>
public record LedgerEntryDto(
    DateTime Date,
    string VoucherNo,
    string VoucherType,
    string? Description,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance
);

public record LedgerSummaryDto(
    decimal TotalDebit,
    decimal TotalCredit,
    decimal NetBalance,
    int EntryCount,
    decimal OpeningBalance
);
