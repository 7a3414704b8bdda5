/*
 * Immutable records carrying supplier, supplier group, payment term and warehouse data for listing
 * and lookup.
 */
namespace RetailPOS.Application.DTOs;

public record SupplierGroupDto(int Id, string Name);

public record PaymentTermDto(int Id, string Name, int Days);

/// <summary>
/// City, Group, LastAmount and LastDate are optional, so callers may omit them and they become
/// null.
/// </summary>
public record SupplierListItemDto(
    int Id,
    string Code,
    string Name,
    string Phone,
    string Type,
    decimal CreditLimit,
    decimal CurrentBalance,
    bool IsActive,
    string? City = null,
    string? Group = null,
    decimal? LastAmount = null,
    DateTime? LastDate = null);

public record WarehouseDto(int Id, string Name, bool IsMainWarehouse);
