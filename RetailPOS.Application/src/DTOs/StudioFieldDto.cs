using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// One selectable column/filter/group-by in the report studio - derived from the
/// <see cref="RetailPOS.Domain.Entities.Product"/> property graph, so the studio is always
/// in step with the data model. <see cref="Key"/> is a dotted path (for example
/// <c>Company.Name</c>) the engine resolves at run time - never a DataField string interpolated
/// into the query. <see cref="Category"/> is resolved from the key in the UI layer so
/// Application stays string-resource free. <see cref="Sensitive"/> drops purchase/supplier/
/// margin keys from Cashier definitions and exports.
/// </summary>
public record StudioFieldDto(
    string Key,
    string Category,
    StudioFieldKind Kind,
    StudioAggregate DefaultAggregate,
    bool Sensitive = false);
