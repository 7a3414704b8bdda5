namespace RetailPOS.Application.DTOs;
/// <summary>
/// Result of a GS1 DataMatrix scan: the decoded payload plus the matched product (if any).
/// </summary>
public record ScanGs1BarcodeResultDto(
    string? Gtin,
    string? BatchNo,
    DateTime? ExpiryDate,
    string? SerialNumber,
    int? MatchedProductId,
    string? MatchedProductName);
