#pragma warning disable CS8669 // enable-nullable files may contain ignorable nullable context

using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Loaders that convert operational data into the studio's flat row
/// types.
///
/// Formulas are later evaluated against these rows; the names exposed
/// here (e.g. <c>Code</c>, <c>Name</c>, <c>City</c>) are the field
/// names available to every formula in the studio.
/// </summary>
internal static partial class StudioSources
{
    // ---------------- Product dimension ----------------

    internal sealed record ProductX(
        int Id, string Code, string Barcode, string Name, string NameArabic,
        string NameUrdu, string Category, string Brand, string Unit,
        string Generic, string Manufacturer, DrugSchedule Schedule,
        decimal Cost, decimal Price, decimal MinPrice,
        decimal ReorderLevel, decimal MaxLevel, decimal TaxRate,
        bool IsActive, bool IsService, bool TracksBatches, bool ColdChain);

    /// <summary>
    /// Customer dimension row. Each positional parameter name is a field name that report formulas
    /// can refer to, so renaming or removing one breaks any saved formula that uses it. Adding a
    /// parameter changes the positional constructor, so every place that builds these rows must
    /// change with it. A sale line can carry no customer at all: SaleRow holds this record as
    /// nullable, so formulas on customer fields must handle null.
    /// </summary>
    internal sealed record CustomerX(
        int Id, string Code, string Name, string Phone, string City,
        string Type, string Group, string Route, string Channel,
        string VatNumber, decimal CreditLimit, int LoyaltyPoints,
        decimal DiscountPct, bool IsActive);

    /// <summary>
    /// Pre-joined row for "Sales by Item/Customer/Warehouse" style sources.
    /// The line carries the product/customer/warehouse fields verbatim so
    /// the formula layer doesn't need to chase FKs.
    /// </summary>
    internal sealed partial record SaleRow(
        ReportContext.SaleLineFact L,
        ProductX P,
        CustomerX? C,
        string Warehouse,
        string Terminal,
        string PaymentMode,
        string Local);
}
