namespace RetailPOS.Application.DTOs;

/// <summary>Response DTO for a controlled-substance dispense log row.</summary>
public record ControlledSubstanceDispenseLogDto(
    int      Id,
    int      ProductId,
    string?  ProductName,
    int      SalesInvoiceId,
    string?  InvoiceNo,
    decimal  QuantityDispensed,
    DateTime DispensedAt,
    string?  PatientName,
    string?  PatientCnic,
    string?  DoctorName,
    string?  DoctorLicenseNumber,
    string?  PharmacistName);

/// <summary>Request DTO for annotating a dispense log row with patient and doctor info.</summary>
public record AnnotateDispenseLogDto(
    string? PatientName,
    string? PatientCnic,
    string? DoctorName,
    string? DoctorLicenseNumber);

/// <summary>Result DTO returned by the GS1 scan preview.</summary>
public record ScanGs1BarcodeResultDto(
    string    Gtin,
    string?   BatchNo,
    DateTime? ExpiryDate,
    string?   SerialNumber,
    int?      MatchedProductId,
    string?   MatchedProductName);

/// <summary>A single row in the physical-inventory batch-stock export.</summary>
public record BatchStockLineDto(
    int       ProductId,
    string    ProductName,
    string?   DrugSchedule,
    string?   BatchNo,
    DateTime? ExpiryDate,
    int?      DaysToExpiry,
    decimal   QuantityOnHand,
    string?   UnitAbbreviation);
