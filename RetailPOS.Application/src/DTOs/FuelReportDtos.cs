using System;
namespace RetailPOS.Application.DTOs;

/// <summary>
/// One report line per tank, with all stock quantities in liters; the latest dip reading, its date
/// and the variance are nullable, so a line can be built with no dip data.
/// </summary>
public record FuelGainLossReportLineDto(
    int TankId,
    string TankName,
    string ProductName,
    decimal OpeningStockLiters,
    decimal ReceiptsLiters,
    decimal SalesLiters,
    decimal OtherMovementsLiters,
    decimal TheoreticalClosingLiters,
    decimal? LatestDipLiters,
    DateTime? LatestDipDate,
    decimal? VarianceLiters);
/// <summary>
/// A pump nozzle test.
/// Test the nozzle flow at a known volume; compare against pump totaliser.
/// </summary>
public record RecordNozzleTestDto(
    int NozzleId,
    DateTime TestDate,
    string TesterName,
    decimal OpeningReading,
    decimal ClosingReading,
    decimal TestContainerVolume,
    bool IsRetanked,
    string? Notes);

/// <summary>
/// Carries every field of RecordNozzleTestDto plus Id, NozzleLabel and the outcome values
/// DispensedVolume, VarianceLiters, VariancePct and Passed, which this record holds but does not
/// compute.
/// </summary>
public record NozzleTestResultDto(
    int Id,
    int NozzleId,
    string NozzleLabel,
    DateTime TestDate,
    string TesterName,
    decimal OpeningReading,
    decimal ClosingReading,
    decimal TestContainerVolume,
    decimal DispensedVolume,
    decimal VarianceLiters,
    decimal VariancePct,
    bool Passed,
    bool IsRetanked,
    string? Notes);
