/*
 * Declares the production contract: bills of material (BOMs) that can be created, listed, fetched
 * and switched active or inactive, and production orders built on them that are created and later
 * completed or cancelled. Material availability can be checked for a BOM before an order is
 * raised.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services
{
    public interface IProductionService
    {
        Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default);
        Task<IReadOnlyList<BomListItemDto>> GetBomsAsync(CancellationToken ct = default);
        Task<BomResultDto> GetBomByIdAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// The interface has no BOM delete, so a BOM is retired by passing isActive as false.
        /// </summary>
        Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default);
        /// <summary>
        /// Checks the BOM's materials for the requested output quantity in one warehouse.
        /// </summary>
        Task<IReadOnlyList<MaterialAvailabilityDto>> CheckMaterialAvailabilityAsync(
            int billOfMaterialId, decimal qtyToProduce, int warehouseId, CancellationToken ct = default);
        Task<ProductionOrderResultDto> CreateProductionOrderAsync(CreateProductionOrderDto dto, CancellationToken ct = default);
        Task<IReadOnlyList<ProductionOrderListItemDto>> GetProductionOrdersAsync(CancellationToken ct = default);
        Task<ProductionOrderResultDto> GetProductionOrderByIdAsync(int id, CancellationToken ct = default);
        Task<ProductionOrderResultDto> CompleteProductionOrderAsync(int productionOrderId, CancellationToken ct = default);
        /// <summary>
        /// Cancellation takes a reason alongside the order id.
        /// </summary>
        Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string reason, CancellationToken ct = default);
    }
}
