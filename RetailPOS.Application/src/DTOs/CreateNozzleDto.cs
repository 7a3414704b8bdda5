/*
 * Input record for creating a nozzle linked to one pump and one tank.
 */
using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Status defaults to "Active"; the meter, calibration and stamping fields may be omitted and
/// default to null.
/// </summary>
public record CreateNozzleDto
(
    int PumpId,
    int TankId,
    string NozzleNumber,
    decimal LastMeterReading,
    string Status = "Active",
    decimal? MeterReadingWhenLoaded = null,
    decimal? MeterRolloverAt = null,
    int? CalibrationIntervalDays = null,
    string? StampingCertificateNo = null,
    DateTime? StampingValidUntil = null
);
