using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Production/manufacturing module service: bills of material and production
/// orders.
/// </summary>
public interface IProductionService
{
    /// <summary>Creates a Bill of Material version and returns it.</summary>
    Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default);

    /// <summary>Lists all BOM versions (header info only).</summary>
    Task<IReadOnlyList<BomListItemDto>> GetBomsAsync(CancellationToken ct = default);

    /// <summary>Gets a single BOM with its full breakdown.</summary>
    Task<BomResultDto> GetBomByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Activates or deactivates a BOM version.</summary>
    Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default);

    /// <summary>
    /// Per-material availability in a warehouse for a target quantity.
    /// </summary>
    Task<IReadOnlyList<MaterialAvailabilityDto>> CheckMaterialAvailabilityAsync(int billOfMaterialId, decimal qtyToProduce, int warehouseId, CancellationToken ct = default);

    /// <summary>
    /// Creates a production order. Use <see cref="CompleteProductionOrderAsync"/>/<see cref="CancelProductionOrderAsync"/> to manage it afterwards.
    /// </summary>
    Task<ProductionOrderResultDto> CreateProductionOrderAsync(CreateProductionOrderDto dto, CancellationToken ct = default);

    /// <summary>Lists all production orders (header info only).</summary>
    Task<IReadOnlyList<ProductionOrderListItemDto>> GetProductionOrdersAsync(CancellationToken ct = default);

    /// <summary>Gets a single order with its full breakdown.</summary>
    Task<ProductionOrderResultDto> GetProductionOrderByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Completes a production order.</summary>
    Task<ProductionOrderResultDto> CompleteProductionOrderAsync(int productionOrderId, CancellationToken ct = default);

    /// <summary>Cancels a production order with the given <paramref name="reason"/>.</summary>
    Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string reason, CancellationToken ct = default);
}
