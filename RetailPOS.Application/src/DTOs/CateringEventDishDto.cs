/*
 * Carries one dish booked for a catering event, priced per head.
 */
namespace RetailPOS.Application.DTOs;

public record CateringEventDishDto(int Id, int DishId, string Name, string? NameLocal,
    string? Category, bool IsLiveStation, bool IsExtra, decimal PricePerHead, string? Notes);
