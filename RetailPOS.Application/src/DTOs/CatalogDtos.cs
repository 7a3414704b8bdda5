namespace RetailPOS.Application.DTOs;
/// <summary>
/// Row shape for customer lists, compared by value like any record. The first eight values are
/// required; City, Head, LastAmount, LastDate and Group default to null, so callers may omit them.
/// </summary>
public record CustomerListItemDto(int Id, string Code, string Name,
                                   string? Phone, string CustomerType,
                                   decimal CreditLimit, decimal CurrentBalance, bool IsActive,
                                   string? City = null, string? Head = null,
                                   decimal? LastAmount = null, DateTime? LastDate = null,
                                   string? Group = null);

/// <summary>
/// Full customer record. A null CustomerGroupId or ParentCustomerId means no link is set. VatNumber
/// through ParentCustomerId default to null, so callers may leave them out.
/// </summary>
public record CustomerDetailDto(int Id, string Code, string Name, string CustomerType,
                                 int? CustomerGroupId, string? Phone, string? Email, string? Address,
                                 string? City, string? CnicOrTaxNo, decimal CreditLimit,
                                 decimal OpeningBalance, int LoyaltyPoints, decimal DiscountPct,
                                 bool TaxExempt, bool IsActive, decimal CurrentBalance,
                                 string? VatNumber = null, string? Crn = null, string? BuildingNumber = null,
                                 string? District = null, string? PostalCode = null, string? AdditionalNumber = null,
                                 int? ParentCustomerId = null);

/// <summary>
/// Currency row with a nullable Symbol and an integer DecimalPlaces count.
/// </summary>
public record CurrencyDto(int Id, string Code, string Name, string? Symbol,
                           int DecimalPlaces, bool IsActive);
