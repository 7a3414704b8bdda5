/*
 * Data shapes for studio report templates and print requests, and for restaurant tables and their
 * order lines; they hold values and defaults only, with no behaviour.
 */
namespace RetailPOS.Application.DTOs;

public record StudioTemplateDto(string Id, string Group, StudioReportDefinition Definition);

public class StudioPrintRequestDto
{
    public string Title           { get; set; } = string.Empty;
    public IReadOnlyList<string> Headers  { get; set; } = Array.Empty<string>();
    public Dictionary<string, string> ValueLabels { get; set; } = new();
    /// <summary>
    /// Unlike the labels, which default to English text, this has no initializer, so it stays null
    /// until a caller sets it; the same holds for ShopName.
    /// </summary>
    public string FilterLine { get; set; }
    public string TotalLabel { get; set; } = "Total";
    public string PrintedLabel { get; set; } = "Printed";
    public string PageLabel { get; set; } = "Page";
    public string ShopName { get; set; }
    public bool RightToLeft { get; set; }
}

public record RestaurantTableDto(
    int    Id,
    string Name,
    string SectionName,
    int    Capacity,
    string Status,
    int?   OpenOrderId,
    decimal? OpenOrderTotal,
    DateTime? OpenedAt,
    bool   IsActive);

public record UpsertRestaurantTableDto(
    string Name,
    string SectionName,
    int    Capacity,
    bool   IsActive);

/// <summary>
/// LineTotal is supplied by the caller, not computed here from Qty, UnitPrice and TaxPct.
/// </summary>
public record RestaurantOrderLineDto(
    int     Id,
    int     ProductId,
    string  ProductName,
    string? UnitAbbreviation,
    decimal Qty,
    decimal UnitPrice,
    decimal TaxPct,
    string? SpecialInstructions,
    bool    KotPrinted,
    decimal LineTotal);
