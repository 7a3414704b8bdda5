/*
 * Holds one thermal receipt row as four preformatted strings, each defaulting to empty.
 */
namespace RetailPOS.Reporting.Templates;

public class ThermalInvoiceLineDto
{
    public string ItemName { get; set; } = "";
    public string QtyDisplay { get; set; } = "";
    public string UnitPriceDisplay { get; set; } = "";
    public string LineTotalDisplay { get; set; } = "";
}
