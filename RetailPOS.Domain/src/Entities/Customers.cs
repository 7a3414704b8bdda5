using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A customer account. A sub-account points at its head account through
/// <see cref="ParentCustomerId"/>; a customer that is also a supplier is linked through
/// <see cref="LinkedSupplierId"/>.
/// </summary>
public class Customer : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public CustomerAccountType Type { get; set; }
    public int? ParentCustomerId { get; set; }
    public Customer? ParentCustomer { get; set; }
    public int? CustomerGroupId { get; set; }
    public CustomerGroup? CustomerGroup { get; set; }

    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? CnicOrTaxNo { get; set; }

    // Buyer details of a tax invoice (VAT number, CR number and national address).
    public string? VatNumber { get; set; }
    public string? Crn { get; set; }
    public string? BuildingNumber { get; set; }
    public string? District { get; set; }
    public string? PostalCode { get; set; }
    public string? AdditionalNumber { get; set; }

    public decimal CreditLimit { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal DiscountPct { get; set; }
    public bool TaxExempt { get; set; }
    public int LoyaltyPoints { get; set; }
    public int? LinkedSupplierId { get; set; }
    public Supplier? LinkedSupplier { get; set; }
    /// <summary>A fuel customer that may only draw against prepaid balance.</summary>
    public bool PrepaidOnly { get; set; }

    // Distribution: the route the outlet is on, its channel and its position.
    public int? RouteId { get; set; }
    public Route? Route { get; set; }
    public string? OutletChannel { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    public bool IsActive { get; set; } = true;
}

/// <summary>A group of customers, billed together by a group bill run.</summary>
public class CustomerGroup : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>A customer type lookup.</summary>
public class CustomerType : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>A free-text note kept against a customer.</summary>
public class CustomerNote : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>Money received from a customer against their account.</summary>
public class CustomerPayment : BaseEntity
{
    public string ReceiptNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public string? Reference { get; set; }
    public DateTime PaymentDate { get; set; }
    public string? SlipNo { get; set; }
    public string? Notes { get; set; }
    public int? TerminalId { get; set; }
    /// <summary>The bank/card account a non-cash receipt went into; null for cash.</summary>
    public int? MoneyAccountId { get; set; }
}

/// <summary>Loyalty points earned (positive) or redeemed (negative) on a sale.</summary>
public class LoyaltyTransaction : BaseEntity
{
    public int CustomerId { get; set; }
    public int? SalesInvoiceId { get; set; }
    public int Points { get; set; }
    public DateTime TransactionDate { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A payment term (days of credit).</summary>
public class PaymentTerm : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public int Days { get; set; }
}

/// <summary>One recovery follow-up (call, message, visit promise) on a customer's balance.</summary>
public class RecoveryActivity : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public RecoveryActivityType ActivityType { get; set; }
    public string? Notes { get; set; }
    public DateTime? FollowUpDate { get; set; }
}
