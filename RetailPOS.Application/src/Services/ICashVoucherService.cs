using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Cash-in / cash-out vouchers. A voucher intent is normalized into a
/// type + sacred-taxonomy explanation line + target sign, then POSTED through the
/// existing payment paths — customer vouchers through ICustomerAccountService.ReceiveAsync /
/// RefundAsync, supplier vouchers through ISupplierAccountService.PayAsync /
/// AdvanceReceivedAsync. Posting voucher types are never invented; in-hand cash = the
/// cash-mode posting, bank = BankAccountId / BankAccount.
/// </summary>
public interface ICashVoucherService
{
    /// <summary>
    /// Parties for the voucher picker, customers and suppliers alike. Balances follow the sign rule
    /// in GetBalanceAsync: a customer Balance of -250 means they owe 250, and a supplier Balance of
    /// -250 gives 0 owed by the shop. The same kind code selects the party type in UpdateAsync and
    /// DeleteAsync.
    /// </summary>
    Task<IReadOnlyList<VoucherPartyDto>> GetPartiesAsync(CancellationToken ct = default);

    /// <summary>Projected outstanding for a party: kind "C" = what they owe the shop
    /// (max(0, -Balance)), kind "S" = what the shop owes them (max(0, Balance)).</summary>
    Task<decimal> GetBalanceAsync(string kind, int partyId, CancellationToken ct = default);

    /// <summary>
    /// Records one voucher under the given direction: customer In = Receive (cash/bank
    /// in), customer Out = Refund (cash/bank out); supplier In = settle their debt and,
    /// only beyond it, an advance; supplier Out = pay the bill then, beyond it, add
    /// supplier advance. Routes to the party's ledger-linked account per ShopDefaults.
    /// </summary>
    Task<VoucherResultDto> RecordAsync(VoucherInputDto dto, CancellationToken ct = default);

    /// <summary>Vouchers posted on a shop day, optionally scoped to one terminal.</summary>
    Task<IReadOnlyList<SavedVoucherDto>> ListAsync(DateTime date, int? terminalId, CancellationToken ct = default);

    /// <summary>Edits a posted payment/refund: reverses the old posting with swapped
    /// types and re-posts the new one with the same side effects (cheque, ledger, cash).</summary>
    Task UpdateAsync(string kind, int id, UpdatePartyPaymentDto dto, CancellationToken ct = default);

    /// <summary>Deletes a posted payment/refund with the full reversal (cheque unlink,
    /// cash removal, ledger contributions); the opening line is guarded by each service.</summary>
    Task DeleteAsync(string kind, int id, CancellationToken ct = default);
}
