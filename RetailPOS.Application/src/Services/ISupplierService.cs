using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Supplier records, payments and ledger; a positive balance means the shop owes the supplier.
/// </summary>
public interface ISupplierService
{
    /// <summary>
    /// Returns the lean picker DTO; use GetByIdAsync to get the full record.
    /// </summary>
    Task<IReadOnlyList<SupplierListItemDto>> SearchAsync(string searchText, CancellationToken ct = default);

    /// <summary>
    /// Full supplier record (every contact/commercial/banking/opening-balance field) for
    /// pre-filling the supplier dialog's edit mode — unlike <see cref="SearchAsync"/>'s
    /// deliberately lean picker DTO.
    /// </summary>
    Task<SupplierDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Creates a supplier and returns its new id.
    /// </summary>
    Task<int> CreateAsync(UpsertSupplierDto dto, CancellationToken ct = default);

    /// <summary>
    /// Overwrites the supplier's fields with those in dto.
    /// </summary>
    Task UpdateAsync(int id, UpsertSupplierDto dto, CancellationToken ct = default);

    /// <summary>
    /// Removes the supplier with the given id.
    /// </summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Net payable balance for one supplier: purchases minus every vendor payment —
    /// or, once a supplier return exists, minus supplier returns too
    /// (<c>PurchaseInvoice.Total - SupplierPayment.Amount - SupplierReturn.Total</c>). A
    /// positive value means the supplier is owed money.
    /// </summary>
    Task<decimal> GetCurrentBalanceAsync(int supplierId, CancellationToken ct = default);

    /// <summary>
    /// Supplier groups offered in the supplier dialog.
    /// </summary>
    Task<IReadOnlyList<SupplierGroupDto>> GetGroupsAsync(CancellationToken ct = default);

    /// <summary>
    /// Payment terms offered in the supplier dialog.
    /// </summary>
    Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken ct = default);

    /// <summary>Records a payment against a supplier; returns the new SupplierPayment row's id.
    /// Always inserted with SyncStatus 0 + a fresh UUID so it's immediately picked up by the
    /// background sync engine. Posts a linked Bank/Cash <c>MoneyTransaction</c>
    /// inside the same transaction.</summary>
    Task<int> RecordPaymentAsync(int supplierId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null,
        int? moneyAccountId = null, CancellationToken ct = default);

    /// <summary>Edits a recorded supplier payment.</summary>
    Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default);

    /// <summary>Removes a recorded supplier payment, raising what is owed to the supplier by its amount.</summary>
    Task DeletePaymentAsync(int paymentId, CancellationToken ct = default);

    /// <summary>Most-recent payments for one supplier, newest-first, capped at
    /// <see cref="Infrastructure.Utils.VendorPaymentHelpers.MaxPaymentHistoryLimit"/>
    /// — feeds the side-by-side pay dialog's "Current Payment (new) / Previous Payment
    /// (latest updated)" history panel.</summary>
    Task<IReadOnlyList<SupplierPaymentDto>> GetPaymentHistoryAsync(int supplierId, CancellationToken ct = default);

    /// <summary>Per-supplier ledger/account-statement report: the raw
    /// opening balance, RETURNS totals, net balance, period, and one row per PurchaseInvoice /
    /// SupplierPayment / SupplierReturn-credit-note in range, oldest first, with a true
    /// running balance. <see cref="SupplierLedgerDto.OpeningBalance"/> is the raw
    /// <see cref="SupplierDetailDto.OpeningBalance"/> (never folded in or hidden), and
    /// <c>CreditNote()</c>'s row subtracts from the balance on its own merit.</summary>
    Task<SupplierLedgerDto> GetLedgerAsync(int supplierId, CancellationToken ct = default);
}
