namespace RetailPOS.Application.DTOs;

/// <summary>
/// One pack decoded from a GS1 barcode. Gtin and SerialNo are required, while batch and expiry may
/// be absent from the scanned code.
/// </summary>
public record Gs1PackDto(
    string   Gtin,
    string   SerialNo,
    string?  BatchNo,
    DateTime? ExpiryDate,
    int?     ProductId,   // null if GTIN unknown
    string?  ProductName);   // resolved from catalog; null if unknown

/// <summary>
/// Detail DTO for pkg_serial_numbers, used by the Packs &amp; Serials open
/// view. Carries the full row (not just dedup-relevant fields).
/// </summary>
public record PackSerialDto(
    int       Id,
    string    ProductName,
    string    Gtin,
    string    SerialNo,
    string?   BatchNo,
    DateTime? ExpiryDate,
    string    Status,         // In Stock / Sold / Returned / Damaged
    string?   SoldOn,         // invoice number resolved from invoices.invoice_number
    DateTime? ReceivedAt,
    DateTime? SoldAt);
