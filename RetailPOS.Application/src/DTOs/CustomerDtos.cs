/*
 * Positional record types holding customer data: the fields for creating or updating a customer, a
 * recorded payment, and one row of a customer ledger.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// The last seven parameters default to null, so a caller can pass only the first fourteen values.
/// </summary>
public record UpsertCustomerDto(
    string Code,
    string Name,
    string CustomerType,
    int? CustomerGroupId,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? CnicOrTaxNo,
    decimal CreditLimit,
    decimal OpeningBalance,
    decimal DiscountPct,
    bool TaxExempt,
    bool IsActive,
    string? VatNumber          = null,
    string? Crn                = null,
    string? BuildingNumber     = null,
    string? District           = null,
    string? PostalCode         = null,
    string? AdditionalNumber   = null,
    int?    ParentCustomerId   = null);

/// <summary>
/// SlipNo, Notes and MoneyAccountId are optional and default to null.
/// </summary>
public record CustomerPaymentDto(
    int Id,
    string ReceiptNo,
    decimal Amount,
    string PaymentMode,
    string? Reference,
    DateTime PaymentDate,
    string? SlipNo = null,
    string? Notes  = null,
    int? MoneyAccountId = null);

public record CustomerLedgerEntryDto(
    DateTime Date,
    string InvoiceNo,
    decimal NetTotal,
    decimal AmountPaid,
    decimal DueAmount,
    decimal RunningBalance);
