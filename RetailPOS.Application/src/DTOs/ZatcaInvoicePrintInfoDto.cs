namespace RetailPOS.Application.DTOs;

/// <summary>
/// The ZATCA data needed to print an invoice: the QR code, seller and buyer
/// details, totals and lines.
/// </summary>
public record ZatcaInvoicePrintInfoDto(
    string QrBase64,
    bool IsPhase2,
    bool IsStandard,
    string? ZatcaStatus,
    string? Uuid,
    int? Icv,
    string SellerVat,
    string SellerCrn,
    string SellerNameAr,
    string SellerNameEn,
    string SellerAddress,
    string? BuyerName,
    string? BuyerVat,
    string? BuyerAddress,
    decimal TaxableTotal,
    decimal VatTotal,
    decimal TotalWithVat,
    decimal DiscountTotal,
    IReadOnlyList<ZatcaPrintLineDto> Lines);
