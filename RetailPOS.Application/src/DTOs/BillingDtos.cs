using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.DTOs;

/// <summary>Which columns and placeholders the designer offers.</summary>
public record BillingCatalogDto(
    IReadOnlyList<BillColumnDefDto> Columns,
    IReadOnlyDictionary<string, BillText> Categories,
    IReadOnlyList<BillFieldDefDto> PartyFields,
    IReadOnlyList<BillFieldDefDto> BillFields,
    IReadOnlyList<BillFieldDefDto> Placeholders);

/// <summary>
/// A ready-made bill template offered for particular business types. A null business type matches
/// every template, so callers that know no type still see the full list. Matching ignores case, so
/// "Retail" and "retail" select the same templates. Definition is the layout a shop starts from
/// when it picks this template.
/// </summary>
public record BillingTemplateDto(
    string Id, BillText Name, BillText Description,
    IReadOnlyList<string> BusinessTypes, BillingDefinition Definition)
{
    /// <summary>An empty list mirrors the domain rule — the template applies to every business type.</summary>
    public bool AppliesTo(string? businessType)
        => BusinessTypes.Count == 0 || businessType is null
           || BusinessTypes.Contains(businessType, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Who a rule applies to. Everything is optional, so a rule may bill one customer, a whole
/// group, or every sale regardless of who bought it.</summary>
public record BillPartyDto(BillScope Scope, int? CustomerId, int? GroupId, IReadOnlyList<int>? ExcludedCustomerIds = null);

/// <summary>The shop as the bill prints it.</summary>
public record BillShopDto(
    string NameEn, string? NameAr, string? AddressEn, string? AddressAr,
    string? Phone, string? Email, string? Vat, string? Cr,
    string CurrencySymbol, string CurrencyCode, byte[]? Logo);
