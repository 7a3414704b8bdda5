/*
 * Groups a catering event's identifying fields and status with its staff, item issues, vehicles,
 * costs and checklist, plus the dispatch time, dispatcher and notes.
 */
namespace RetailPOS.Application.DTOs;

public record CateringResourcesDto(
    int EventId,
    string EventNo,
    string Title,
    DateTime EventDate,
    string Status,
    IReadOnlyList<CateringEventStaffDto> Staff,
    IReadOnlyList<CateringItemIssueDto> Items,
    IReadOnlyList<CateringEventVehicleDto> Vehicles,
    IReadOnlyList<CateringEventCostDto> Costs,
    IReadOnlyList<CateringChecklistItemDto> Checklist,
    DateTime? DispatchedAt,
    string DispatchedBy,
    string DispatchNotes);
