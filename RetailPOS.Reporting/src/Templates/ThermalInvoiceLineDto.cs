namespace RetailPOS.Reporting.Templates;

/// <summary>
/// One pre-formatted invoice/receipt line row. Numeric fields are stored as
/// pre-formatted display strings, with raw values kept alongside.
/// </summary>
public class ThermalInvoiceLineDto
{
    /// <summary>
    /// Display strings and raw values are separate auto-properties. Nothing here keeps QtyDisplay
    /// in step with QtyValue, or LineTotalDisplay with LineTotalValue, so a caller that changes one
    /// must set the other.
    /// </summary>
    public string ItemName { get; set; } = "";

    public string QtyDisplay { get; set; } = "";

    public string UnitPriceDisplay { get; set; } = "";

    public string LineTotalDisplay { get; set; } = "";

    /// <summary>
    /// This and VatDisplay are separate strings. A value set on one does not appear in the other.
    /// </summary>
    public string Linevat { get; set; } = "";

    /// <summary>Pre-formatted unit price ex-VAT.</summary>
    public string UnitPriceExVatDisplay { get; set; } = "";

    /// <summary>Line VAT amount in the sale currency, e.g. <c>"1.500 SAR"</c>.</summary>
    public string VatDisplay { get; set; } = "";

    /// <summary>SKU / item code.</summary>
    public string ItemCode { get; set; } = "";

    /// <summary>Retail barcode / EAN-13 / UPC.</summary>
    public string Barcode { get; set; } = "";

    /// <summary>Second-language item name.</summary>
    public string OtherName { get; set; } = "";

    /// <summary>Unit of measure.</summary>
    public string Unit { get; set; } = "";

    /// <summary>Product category label.</summary>
    public string Category { get; set; } = "";

    /// <summary>Pre-formatted per-line discount label.</summary>
    public string DiscountPctDisplay { get; set; } = "";

    /// <summary>Pre-formatted VAT rate (e.g. "15%").</summary>
    public string VatPctDisplay { get; set; } = "";

    /// <summary>
    /// Raw quantity value, retained alongside the pre-formatted display.
    /// Defaults to 0 for callers that only set the display fields.
    /// </summary>
    public decimal QtyValue { get; set; }

    /// <summary>Raw line total value, same rationale as <see cref="QtyValue"/>.</summary>
    public decimal LineTotalValue { get; set; }

    /// <summary>Nullable raw line VAT amount.</summary>
    public decimal? VatValue { get; set; }
}
