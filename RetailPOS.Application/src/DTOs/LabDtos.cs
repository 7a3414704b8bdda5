using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// TaxRateId comes last with a null default, so positional callers that leave it out send null.
/// </summary>
public record UpsertLabTestDto(
    int Id,
    string Code, string Name, string? NameArabic, string? NameUrdu,
    string? Department, string? SampleType, string? Unit, string ResultType,
    int DecimalPlaces, int TurnaroundHours, decimal Price,
    int? ConsumableProductId, decimal ConsumableQty, bool IsActive,
    IReadOnlyList<LabRangeDto> Ranges,
    int? TaxRateId = null);

/// <summary>Panel master record that bundles several tests.</summary>
public record LabPanelDto(int Id, string Code, string Name, string? NameArabic,
    int ServiceId, decimal Price, bool IsActive,
    IReadOnlyList<int> TestIds, string? TestNames);

/// <summary>
/// Unlike LabPanelDto, this has no ServiceId or TestNames; tests are given only as TestIds.
/// </summary>
public record UpsertLabPanelDto(int Id, string Code, string Name, string? NameArabic,
    decimal Price, bool IsActive, IReadOnlyList<int> TestIds, int? TaxRateId = null);

/// <summary>Tests of one department in the period, counted by the status of their order.</summary>
public record LabWorkloadRowDto(
    string? Department,
    int Ordered,
    int SampleCollected,
    int ResultsEntered,
    int Verified);
