/*
 * Holds a nozzle's pump, tank, product, status and meter reading, plus optional calibration and
 * rollover details.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// The last six values default to null, so a caller may give only the first ten.
/// </summary>
public record NozzleDto(
    int Id,
    int PumpId,
    string PumpName,
    int TankId,
    string TankName,
    string ProductName,
    string NozzleNumber,
    string Status,
    decimal LastMeterReading,
    DateTime? LastCalibratedAt,
    // Meter rollover limit
    decimal? MeterRolloverAt = null,
    // Calibration management
    int? CalibrationIntervalDays = null,
    string? StampingCertificateNo = null,
    DateTime? StampingValidUntil = null,
    DateTime? CalibrationDue = null,
    DateTime? LastMeterReplacedAt = null);
