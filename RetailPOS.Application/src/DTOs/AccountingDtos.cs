/*
 * Immutable records carry accounting data: journal entries with lines and totals, period close
 * status, selectable money accounts and a transfer request.
 */
namespace RetailPOS.Application.DTOs;

public record JournalEntryLineResultDto(
    int AccountId,
    string AccountCode,
    string AccountName,
    decimal DebitAmount,
    decimal CreditAmount);

/// <summary>
/// IsManual is optional and is false when a caller omits it.
/// </summary>
public record JournalEntryResultDto(
    int Id,
    string VoucherNo,
    string VoucherType,
    DateTime EntryDate,
    string Description,
    string ReferenceNo,
    IReadOnlyList<JournalEntryLineResultDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit,
    bool IsManual = false);

public record AccountingPeriodDto(
    int Year,
    int Month,
    bool IsClosed,
    DateTime? ClosedAt,
    string? ClosedByUserName,
    string? Notes);

public record MoneyAccountOptionDto(
    int Id,
    string Code,
    string Name,
    bool IsCash,
    decimal Balance)
{
    /// <summary>
    /// Shows the name with the code in parentheses, so Name "Till" and Code "1010" give "Till
    /// (1010)".
    /// </summary>
    public override string ToString() => $"{Name} ({Code})";
}

public record CreateMoneyTransferDto(
    string Kind,
    int FromAccountId,
    int ToAccountId,
    decimal Amount,
    DateTime Date,
    string? Reference,
    string? Notes);
