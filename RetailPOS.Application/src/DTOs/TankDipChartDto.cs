/*
 * Describes one tank's capacity, shape, end caps and nullable millimetre dimensions together with
 * its dip-chart entries.
 */
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// ClearanceMm defaults to 0 when callers omit it.
/// </summary>
public record TankDipChartDto(
    int TankId,
    string TankName,
    decimal CapacityLiters,
    string ShapeType,
    string EndCapType,
    decimal? DiameterMm,
    decimal? LengthMm,
    decimal? WidthMm,
    decimal? HeightMm,
    IReadOnlyList<TankDipChartEntryDto> Entries,
    decimal ClearanceMm = 0);
