namespace RetailPOS.Reporting.Designs;

/// <summary>The document types a design is made for, as the print-design studio names them.</summary>
public static class InvoiceDocumentTypes
{
    /// <summary>
    /// True for the documents reported to the tax authority and printed with its QR code: the tax
    /// invoice and the credit note. Purchase invoices, delivery notes, quotations and statements
    /// are not.
    /// </summary>
    public static bool IsTaxDocument(string documentType) =>
        documentType is not ("PurchaseInvoice" or "DeliveryNote" or "Quotation" or "CustomerStatement" or "SupplierStatement");
}
