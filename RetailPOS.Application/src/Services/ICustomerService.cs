using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Customer account ledger. Balance convention: Debit = customer owes us (credit sale / plain
/// receivable), Credit = customer paid / advance. Running
/// balance (positive = receivable) is computed on read; no stored account_balance cache.
/// </summary>
public interface ICustomerService
{
    /// <summary>Searches active customers by name / code / company / phone; a blank query returns the newest up to a safety cap.</summary>
    Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(string searchText, CancellationToken ct = default);
    Task<CustomerDetailDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns the new customer's id. The same DTO serves both create and update.
    /// </summary>
    Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default);

    /// <summary>Removes an entry made by mistake. Refused while the customer has ledger entries — a soft delete there would hide still-outstanding receivables.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>Running ledger balance: positive = the customer owes us. Zero when they have no entries.</summary>
    Task<decimal> GetCurrentBalanceAsync(int customerId, CancellationToken ct = default);

    /// <summary>The customer's ledger with the running balance (undated entries first, then by date) and the current balance.</summary>
    Task<CustomerLedgerDto> GetLedgerAsync(int customerId, CancellationToken ct = default);

    /// <summary>Customers with a positive running balance — money they owe us — ordered by the highest balance.</summary>
    Task<IReadOnlyList<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default);

    /// <summary>Records money RECEIVED from a customer: a CreditCustomerPayment ledger entry (reduces what they owe), slot 1 <paramref name="paymentMode"/>. Refused without permission and for a zero or negative amount.</summary>
    Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string reference, DateTime paymentDate, string slipNo = null, string notes = null, int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default);
    /// <summary>
    /// Edits a recorded payment. The balance is computed on read, so there is no cached total to
    /// adjust alongside it.
    /// </summary>
    Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Removing a payment raises what the customer owes by that amount once the balance is
    /// recomputed from the remaining entries.
    /// </summary>
    Task DeletePaymentAsync(int paymentId, CancellationToken ct = default);
    /// <summary>
    /// Lists only money received from this customer, as opposed to the full ledger from
    /// GetLedgerAsync.
    /// </summary>
    Task<IReadOnlyList<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default);
}
