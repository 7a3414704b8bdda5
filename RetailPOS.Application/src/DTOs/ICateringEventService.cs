/*
 * Immutable records carry the fields for saving a catering event, with its dishes nested as a
 * read-only list of per-dish inputs.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Record equality compares Dishes by list reference, not by contents, so equal-looking events with
/// separate lists are unequal.
/// </summary>
public record SaveCateringEventDto(
    int Id,
    string RequestKey,
    int CustomerId,
    string Title,
    string EventType,
    DateTime EventDate,
    string Slot,
    DateTime StartTime,
    DateTime EndTime,
    int? VenueId,
    string? VenueAddress,
    string? ContactPerson,
    string? ContactPhone,
    int ExpectedGuests,
    int? ConfirmedGuests,
    int? ActualGuests,
    int? PackageId,
    string PricingUnit,
    int PersonsPerUnit,
    decimal UnitPrice,
    decimal ExtraGuestRate,
    decimal DiscountAmount,
    string? Notes,
    string? KitchenNotes,
    IReadOnlyList<CateringEventDishInputDto> Dishes);

/// <summary>
/// Notes defaults to null, so callers may omit it.
/// </summary>
public record CateringEventDishInputDto(
    int DishId,
    bool IsExtra,
    decimal PricePerHead,
    string? Notes = null);
