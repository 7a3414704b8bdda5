/*
 * Immutable record types that carry pharmacy data: fridge temperature readings, in a read form and
 * an add form, and the fields for a printed drug label on a dispensed item.
 */
namespace RetailPOS.Application.DTOs;

// ═══ Fridge Temperature Log ═══
public record FridgeTemperatureDto(
    int Id,
    string FridgeName,
    DateTime ReadingAt,
    decimal TemperatureC,
    string? RecordedBy,
    string? Notes,
    bool OutOfRange);

/// <summary>
/// Unlike FridgeTemperatureDto, this record has no Id or OutOfRange field, so a caller adding a
/// reading cannot set either value.
/// </summary>
public record AddFridgeTemperatureDto(
    string FridgeName,
    DateTime ReadingAt,
    decimal TemperatureC,
    string? RecordedBy,
    string? Notes);

// ═══ Printable Drug Label ═══
public record DrugLabelDto(
    string ShopName,
    string ShopPhone,
    string PatientName,
    string ProductName,
    string? Strength,
    string Dosage,
    string? Counselling,
    decimal Qty,
    string Unit,
    string? BatchNo,
    DateTime? ExpiryDate,
    DateTime DispensedOn,
    string InvoiceNo,
    string? DoctorName,
    string? Footer);
