namespace RetailPOS.Application.DTOs;

// ── Response DTOs ─────────────────────────────────────────────────────────────

public record RestaurantOrderDto(
    int             Id,
    string          OrderNo,
    int?            TableId,
    string?         TableName,
    int             GuestCount,
    string          Status,
    string          OrderType,
    string?         DeliveryAddress,
    string?         CustomerPhone,
    DateTime        OpenedAt,
    string?         Notes,
    IReadOnlyList<RestaurantOrderLineDto> Lines,
    decimal         SubTotal,
    decimal         TaxAmount,
    decimal         NetTotal,
    string?         CustomerName       = null,
    string?         RiderName          = null,
    decimal         DeliveryCharge     = 0m,
    decimal         ServiceChargePct   = 0m,
    decimal         ServiceChargeAmount = 0m,
    string?         WaiterName         = null);

// ── Request DTOs ──────────────────────────────────────────────────────────────

public record RestaurantOrderDetailsDto(
    int     GuestCount,
    string? CustomerName,
    string? CustomerPhone,
    string? DeliveryAddress,
    string? RiderName,
    decimal DeliveryCharge,
    decimal ServiceChargePct,
    string? Notes);
