namespace RetailPOS.Application.DTOs;

/// <summary>
/// One line of fuel loaded onto a tanker from a supplier.
/// </summary>
public record FuelLoadLineInputDto(
    int ProductId,
    int? TankerCompartmentId,   // null = bulk (not compartment-tracked)
    decimal QuantityLiters,
    decimal PurchaseRate,       // per liter, supplier purchase price
    decimal DiscountPct = 0,    // 0.0 .. 100.0
    decimal TaxPct = 0);        // 0.0 .. 100.0
