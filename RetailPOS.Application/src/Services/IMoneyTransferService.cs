using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Money Transfer between CashBank accounts — earlier one-sided like a normal
/// payment (only a credit). Now both accounts move.
/// </summary>
public interface IMoneyTransferService
{
    /// Bank-type CashBank accounts only.
    Task<IReadOnlyList<MoneyAccountOptionDto>> GetMoneyAccountsAsync(CancellationToken ct = default);

    /// Debits `Amount` from the source, credits `CreditAmount` (defaulting to
    /// `Amount` — a different value here means an FX crossing, counter value
    /// booked to 918 FX Difference) to the destination, and writes one
    /// MoneyTransfer journal. `Amount`+`CashBankId` are deliberately kept the
    /// source leg names so nothing already written/read breaks.
    Task<MoneyTransferDto> CreateAsync(CreateMoneyTransferDto dto, CancellationToken ct = default);

    /// Money Transfer Report — date range, newest first.
    Task<IReadOnlyList<MoneyTransferDto>> ListAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// Edit a transfer: reverses the old two-row ledger posting and writes a
    /// fresh one (never in-place), then rewrites the transfer record.
    Task<MoneyTransferDto> UpdateAsync(int id, CreateMoneyTransferDto dto, CancellationToken ct = default);

    /// Delete a transfer: removes its ledger rows and the transfer record itself.
    Task DeleteAsync(int id, CancellationToken ct = default);
}
