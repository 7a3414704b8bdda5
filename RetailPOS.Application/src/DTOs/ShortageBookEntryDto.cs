/*
 * Shortage book records: ShortageBookEntryDto carries a stored entry with its Id, creation time
 * and Status, while AddShortageDto carries only the fields given when adding one.
 */
namespace RetailPOS.Application.DTOs;

public record ShortageBookEntryDto(
    int       Id,
    DateTime  CreatedAt,
    int?      ProductId,
    string    ItemName,
    decimal   Quantity,
    string    CustomerName,
    string?   CustomerPhone,
    string?   Notes,
    string    Status);

/// <summary>
/// ProductId may be null, whereas ItemName and CustomerName are non-nullable.
/// </summary>
public record AddShortageDto(
    int?    ProductId,
    string  ItemName,
    decimal Quantity,
    string  CustomerName,
    string? CustomerPhone,
    string? Notes);
