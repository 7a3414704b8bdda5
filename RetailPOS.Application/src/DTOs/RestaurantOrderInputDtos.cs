using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Read model of an order. TableId is nullable, so an order may have no table.
/// </summary>
public record RestaurantOrderDto(
    int Id,
    string? OrderNo,
    int? TableId,
    string? TableName,
    int GuestCount,
    string? Status,
    string? OrderType,
    string? DeliveryAddress,
    string? CustomerPhone,
    DateTime OpenedAt,
    string? Notes,
    IReadOnlyList<RestaurantOrderLineDto> Lines,
    decimal SubTotal,
    decimal TaxAmount,
    decimal NetTotal);
#endif

/// <summary>
/// OrderType defaults to "DineIn" only when the argument is omitted; an explicit null stays null.
/// DeliveryAddress and CustomerPhone default to null.
/// </summary>
public record OpenRestaurantOrderDto(
    int? TableId,
    int ShiftSessionId,
    int WaiterUserId,
    int GuestCount,
    string? OrderType = "DineIn",
    string? DeliveryAddress = null,
    string? CustomerPhone = null);

public record AddRestaurantOrderLineDto(
    int ProductId,
    int UnitId,
    decimal Qty,
    string? SpecialInstructions);

public record UpdateRestaurantOrderLineDto(
    int LineId,
    decimal Qty,
    string? SpecialInstructions);
