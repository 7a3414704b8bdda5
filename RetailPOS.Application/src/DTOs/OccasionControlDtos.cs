/*
 * Positional records that describe catering event costs, one shape for reading and one for saving,
 * plus event checklist items.
 */
namespace RetailPOS.Application.DTOs;

public record CateringEventCostDto(
    int Id,
    int? SupplierId,
    string? VendorName,
    string Category,
    string? Description,
    decimal Amount,
    bool IsPaid,
    DateTime? PaidAt,
    string? PaymentMode,
    string? PaymentNo);

/// <summary>
/// Unlike the read shape, this carries the owning EventId and has no payment fields, so IsPaid and
/// payment details cannot be set through it.
/// </summary>
public record SaveCateringEventCostDto(
    int Id,
    int EventId,
    int? SupplierId,
    string? VendorName,
    string Category,
    string? Description,
    decimal Amount);

public record CateringChecklistItemDto(
    int Id,
    string Stage,
    string Task,
    int SortOrder,
    bool IsDone,
    DateTime? DoneAt,
    string? DoneBy);
