namespace RetailPOS.Application.DTOs;

/// <summary>
/// Each line is expected to carry an amount on one side only, debit or credit, with the other left
/// at zero; the record itself does not enforce this.
/// </summary>
public record JournalEntryLineInputDto(int AccountId, decimal DebitAmount, decimal CreditAmount);

public record CreateManualJournalEntryDto(
    DateTime EntryDate,
    string Description,
    string? ReferenceNo,
    IReadOnlyList<JournalEntryLineInputDto> Lines
);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record JournalEntryLineResultDto(int AccountId, string AccountCode, string AccountName, decimal DebitAmount, decimal CreditAmount);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// TotalDebit and TotalCredit are carried alongside Lines so callers can check balance without
/// summing.
/// </summary>
public record JournalEntryResultDto(
    int Id,
    string VoucherNo,
    string VoucherType,
    DateTime EntryDate,
    string Description,
    string? ReferenceNo,
    IReadOnlyList<JournalEntryLineResultDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit
);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record AccountingPeriodDto(
    int Year,
    int Month,
    bool IsClosed,
    DateTime? ClosedAt,
    string? ClosedByUserName,
    string? Notes
);
#endif
