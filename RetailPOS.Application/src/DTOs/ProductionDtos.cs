/*
 * Immutable records for production data: one list row per production order and one material
 * availability line, with decimal quantities and display names.
 */
namespace RetailPOS.Application.DTOs;

// ---------------------------------------------------------------
// Production order minimal
// ---------------------------------------------------------------

public record ProductionOrderListItemDto(
    int Id,
    string OrderNo,
    DateTime ScheduledDate,
    string FinishedProductName,
    decimal QtyToProduce,
    string OutputUnitAbbreviation,
    string Status);

/// <summary>
/// IsSufficient is stored as given next to both quantities, so nothing here derives it from
/// QtyRequired and QtyAvailable.
/// </summary>
public record MaterialAvailabilityDto(
    int ComponentProductId,
    string ComponentProductName,
    decimal QtyRequired,
    decimal QtyAvailable,
    string UnitAbbreviation,
    bool IsSufficient);
