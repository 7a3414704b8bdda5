/*
 * Supplier client: search and manage supplier records, and fetch the group and payment-term lookup
 * lists. The payables side covers the balance, recording, editing and deleting payments, payment
 * history and a ledger.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ISupplierApiClient
{
    Task<List<SupplierListItemDto>> SearchAsync(string? search = null, CancellationToken ct = default);
    Task<SupplierDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// CreateAsync returns an int id, and UpdateAsync takes the same UpsertSupplierDto, so one form
    /// shape serves both calls.
    /// </summary>
    Task<int> CreateAsync(UpsertSupplierDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertSupplierDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);

    Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default);
    Task<List<SupplierGroupDto>> GetGroupsAsync(CancellationToken ct = default);
    Task<List<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken ct = default);

    /// <summary>
    /// Only supplier, amount, mode, reference and date have no default. Slip number, notes,
    /// terminal and money account default to null, so pass them by name when only some are set.
    /// </summary>
    Task<int> RecordPaymentAsync(int supplierId, decimal amount, string paymentMode, string? reference, DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default);
    Task<List<SupplierPaymentDto>> GetPaymentHistoryAsync(int supplierId, CancellationToken ct = default);
    Task<SupplierLedgerDto?> GetLedgerAsync(int supplierId, CancellationToken ct = default);
    Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default);
    Task DeletePaymentAsync(int paymentId, CancellationToken ct = default);
}
