/*
 * Declares asynchronous calls for customer records, balances, ledgers and receivables, and for
 * recording, listing, editing and deleting customer payments. Payment edits and deletes are keyed
 * by payment id, and the other calls by customer id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client contract for customer management over the WebAPI.</summary>
public interface ICustomerApiClient
{
    /// <summary>
    /// The search text defaults to null, so the call can be made with no argument.
    /// </summary>
    Task<List<CustomerListItemDto>> SearchAsync(string? search = null, CancellationToken ct = default);
    Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default);
    Task<CustomerLedgerDto> GetLedgerAsync(int id, CancellationToken ct = default);
    Task<List<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default);
    /// <summary>
    /// Only customer, amount, payment mode, reference and date are required. Slip number, notes,
    /// terminal and money account default to null.
    /// </summary>
    Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string? reference, DateTime paymentDate,
        string? slipNo = null, string? notes = null, int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default);
    Task<List<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default);
    Task DeletePaymentAsync(int paymentId, CancellationToken ct = default);
    Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default);
}
