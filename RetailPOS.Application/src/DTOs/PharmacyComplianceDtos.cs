namespace RetailPOS.Application.DTOs;

public record UpsertDrugInteractionDto(
    int GenericAId,
    int GenericBId,
    string Severity,
    string Description,
    string? Source,
    bool IsActive = true);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Both expiry fields are nullable, so readers must handle a batch lacking them.
/// </summary>
public record BatchStockLineDto(
    int ProductId,
    string ProductName,
    string DrugSchedule,
    string BatchNo,
    DateTime? ExpiryDate,
    int? DaysToExpiry,
    decimal QuantityOnHand,
    string UnitAbbreviation);
#endif

public record PrescriptionLineInputDto(
    int ProductId,
    string Dosage,
    decimal QuantityPrescribed);

/// <summary>
/// Patient and doctor ids default to null; refills default to zero with no interval.
/// </summary>
public record CreatePrescriptionDto(
    DateTime PrescriptionDate,
    string PatientName,
    string? PatientCnic,
    string? PatientPhone,
    string DoctorName,
    string DoctorLicenseNumber,
    string ImagePath,
    string? Notes,
    List<PrescriptionLineInputDto> Lines,
    int? PatientId = null,
    int? DoctorId = null,
    int RefillsAllowed = 0,
    int? RefillIntervalDays = null);
