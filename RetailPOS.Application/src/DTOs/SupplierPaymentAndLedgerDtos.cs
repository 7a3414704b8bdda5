/*
 * Immutable records for supplier payments and for a supplier ledger built from dated debit and
 * credit entries.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Slip number, notes and money account id default to null when callers omit them.
/// </summary>
public record SupplierPaymentDto(int Id, string ReceiptNo, decimal Amount, string PaymentMode, string? Reference, DateTime PaymentDate, string? SlipNo = null, string? Notes = null, int? MoneyAccountId = null);
public record SupplierLedgerEntryDto(DateTime Date, string Reference, string EntryType, decimal DebitAmount, decimal CreditAmount, decimal RunningBalance);
public record SupplierLedgerDto(int SupplierId, string SupplierName, decimal OpeningBalance, decimal CurrentBalance, IReadOnlyList<SupplierLedgerEntryDto> Entries);
