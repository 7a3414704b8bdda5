/*
 * Record shapes that carry vital signs in for saving and back out for display, plus one
 * prescription line; no validation happens here.
 */
namespace RetailPOS.Application.DTOs;

public record SaveVitalsDto(
    int PatientId, int? VisitId, int? TokenId,
    int? SystolicBp, int? DiastolicBp,
    decimal? TemperatureC, decimal? WeightKg, decimal? HeightCm,
    int? PulseBpm, int? Spo2, string? Notes);

/// <summary>
/// The read shape adds Bmi and VisitNo but has no patient, visit or token ids.
/// </summary>
public record ClinicVitalsDto(
    int Id, DateTime RecordedAt,
    int? SystolicBp, int? DiastolicBp,
    decimal? TemperatureC, decimal? WeightKg, decimal? HeightCm,
    int? PulseBpm, int? Spo2, decimal? Bmi, string? Notes,
    string? VisitNo);

/// <summary>
/// ProductId may be null, but MedicineName and Dosage may not.
/// </summary>
public record RxLineInputDto(
    int? ProductId, string MedicineName, string Dosage,
    string? Frequency, int? DurationDays, string? Instructions,
    decimal Quantity);
