/*
 * Records that carry a bill of materials in as a create request and back out either in full, with
 * its lines, or as a shorter list row.
 */
namespace RetailPOS.Application.DTOs;

public record CreateBomDto(
    int FinishedProductId,
    string Name,
    decimal OutputQty,
    int OutputUnitId,
    string? Notes,
    List<BomLineInputDto> Lines);

/// <summary>
/// Pairs each component and unit id with its display name and abbreviation.
/// </summary>
public record BomLineResultDto(
    int ComponentProductId,
    string ComponentProductName,
    decimal QtyRequired,
    int UnitId,
    string UnitAbbreviation);

public record BomResultDto(
    int Id,
    int FinishedProductId,
    string FinishedProductName,
    string Name,
    decimal OutputQty,
    int OutputUnitId,
    string OutputUnitAbbreviation,
    bool IsActive,
    string? Notes,
    IReadOnlyList<BomLineResultDto> Lines);

/// <summary>
/// Holds only ComponentCount in place of the lines themselves.
/// </summary>
public record BomListItemDto(
    int Id,
    int FinishedProductId,
    string FinishedProductName,
    string Name,
    decimal OutputQty,
    string OutputUnitAbbreviation,
    bool IsActive,
    int ComponentCount);
