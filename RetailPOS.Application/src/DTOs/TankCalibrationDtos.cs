/*
 * Immutable records that describe a tank's shape and dimensions, plus a dip chart that pairs each
 * dip depth with a volume for one tank.
 */
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

public record TankCalibrationDto(
    string ShapeType,
    string? EndCapType,
    decimal? DiameterMm,
    decimal? LengthMm,
    decimal? WidthMm,
    decimal? HeightMm,
    decimal ClearanceMm = 0);

public record TankDipChartEntryDto(decimal DipMm, decimal VolumeLiters);

/// <summary>
/// Repeats the calibration fields next to the tank's identity and capacity, and Entries holds the
/// chart rows; ClearanceMm defaults to zero.
/// </summary>
public record TankDipChartDto(
    int TankId,
    string TankName,
    decimal CapacityLiters,
    string ShapeType,
    string? EndCapType,
    decimal? DiameterMm,
    decimal? LengthMm,
    decimal? WidthMm,
    decimal? HeightMm,
    IReadOnlyList<TankDipChartEntryDto> Entries,
    decimal ClearanceMm = 0);
