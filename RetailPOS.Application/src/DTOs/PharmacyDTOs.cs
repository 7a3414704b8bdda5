namespace RetailPOS.Application.DTOs;

/// <summary>
/// Pharmacy-mode additions to a sale: patient, doctor, prescription, insurer and scanned packs.
/// </summary>
public record PharmacySaleInfoDto(
    int? PatientId = null,
    string? PatientName = null,
    string? PatientIdNo = null,
    string? PatientPhone = null,
    int? DoctorId = null,
    string? DoctorName = null,
    string? DoctorLicenseNo = null,
    int? PrescriptionId = null,
    int? InsurerCustomerId = null,
    string? MemberNo = null,
    string? ApprovalNo = null,
    decimal CoPayAmount = 0m,
    decimal ClaimAmount = 0m,
    bool WarningsAcknowledged = false,
    IReadOnlyList<ScannedPackDto>? Packs = null,
    string? ExternalRxRef = null);

/// <summary>
/// One scanned medicine pack. Product, GTIN and serial number are always required; batch and expiry
/// stay null when they are not supplied.
/// </summary>
public record ScannedPackDto(
    int ProductId,
    string Gtin,
    string SerialNo,
    string? BatchNo = null,
    DateTime? ExpiryDate = null);

/// <summary>One cart line as the pharmacy checks see it.</summary>
public record PharmacyCheckLineDto(
    int ProductId,
    int? ProductBatchId,
    decimal Qty,
    int UnitId,
    decimal UnitPrice);

/// <summary>
/// An alert returned by the pharmacy checks. Severity and Kind are plain strings, and ProductId may
/// be null, so an alert need not point at a single product.
/// </summary>
public record PharmacyAlertDto(
    string Severity,
    string Kind,
    int? ProductId,
    string Message);
