namespace RetailPOS.Infrastructure.Services;

/// <summary>The documents a print design can be made for, as the Invoice Studio names them.</summary>
public static class PrintDocumentTypes
{
    public static readonly IReadOnlyList<string> All =
    [
        "SalesInvoice", "CreditNote", "DeliveryNote", "Quotation", "PurchaseInvoice",
        "CustomerStatement", "SupplierStatement", "ThermalReceipt",
    ];
}
