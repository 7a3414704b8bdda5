/*
 * Defines supplier master data and the payments made to suppliers. A supplier can belong to a
 * group and carry a payment term, both optional. Each payment points to one supplier by id and
 * records its mode, reference and slip number.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A supplier account.</summary>
public class Supplier : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public SupplierType Type { get; set; }
    public int? SupplierGroupId { get; set; }
    public SupplierGroup? SupplierGroup { get; set; }
    public int? PaymentTermId { get; set; }
    public PaymentTerm? PaymentTerm { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? NtnNumber { get; set; }
    /// <summary>
    /// Credit limit, opening balance and discount percent are plain decimals; this class places no
    /// range checks on them.
    /// </summary>
    public decimal CreditLimit { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal DiscountPct { get; set; }
    public bool TaxExempt { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A group of suppliers.</summary>
public class SupplierGroup : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>Money paid to a supplier against their account.</summary>
public class SupplierPayment : BaseEntity
{
    public string ReceiptNo { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Here the payment mode is the PaymentMode enum, unlike the string PaymentMode fields on the
    /// catering payments.
    /// </summary>
    public PaymentMode PaymentMode { get; set; }
    public string? Reference { get; set; }
    public DateTime PaymentDate { get; set; }
    public string? SlipNo { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Nullable, like MoneyAccountId below.
    /// </summary>
    public int? TerminalId { get; set; }
    /// <summary>The bank/card account a non-cash payment left from; null for cash.</summary>
    public int? MoneyAccountId { get; set; }
}
