namespace RetailPOS.Application.DTOs;

/// <summary>
/// DI-09 JSON schema — all fields are required by FBR unless noted.
/// </summary>
public record FbrInvoicePayload(
    string bposid,
    int invoiceType,
    string invoiceDate,
    string ntN_CNIC,
    string buyerSellerName,
    string destinationAddress,
    string saleType,
    decimal totalSalesTaxApplicable,
    decimal totalRetailPrice,
    decimal totalSTWithheldAtSource,
    decimal totalExtraTax,
    decimal totalFEDPayable,
    decimal totalWithheldIncomeTax,
    decimal totalCVT,
    decimal totalDiscount,
    string distributor_NTN_CNIC,
    string distributorName,
    List<FbrInvoiceItemPayload> Items,
    string? usin = null);
