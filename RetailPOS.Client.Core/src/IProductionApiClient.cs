using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the manufacturing API — Bills of Material and
/// production orders. All endpoints sit behind the <c>ManufacturingModule</c>
/// optional-module gate; in addition:
///  <list type="bullet">
///   <item>All BOM and production-order calls require the <c>manufacturing.settings</c>
///         permission.</item>
///   <item>Completing or cancelling a Confirmed production order additionally requires
///         <c>manufacturing.complete</c>.</item>
///  </list>
/// Consuming the raw material moves real stock — completing an order writes RawMaterialOut
/// and ProductionEntry stock movements and raises a PurchaseProvision entry to clear it later.</summary>
public interface IProductionApiClient
{
    /// <summary>
    /// Production orders reference a BOM by id.
    /// </summary>
    Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default);
    Task<List<BomListItemDto>> GetBomsAsync(CancellationToken ct = default);
    Task<BomResultDto?> GetBomByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Deactivating rather than deleting keeps existing production orders pointing at a valid BOM.
    /// </summary>
    Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default);

    /// <summary>Pre-confirmation check — every BOM line's raw material vs the kitchen.</summary>
    Task<List<MaterialAvailabilityDto>> CheckMaterialAvailabilityAsync(int billOfMaterialId, decimal qtyToProduce, int warehouseId, CancellationToken ct = default);

    /// <summary>
    /// New orders must be confirmed before they can be completed.
    /// </summary>
    Task<ProductionOrderResultDto> CreateProductionOrderAsync(CreateProductionOrderDto dto, CancellationToken ct = default);
    Task<List<ProductionOrderListItemDto>> GetProductionOrdersAsync(CancellationToken ct = default);
    Task<ProductionOrderResultDto?> GetProductionOrderByIdAsync(int id, CancellationToken ct = default);
    /// <summary>Completes a Confirmed order — consumes the raw material and raises the provision.</summary>
    Task<ProductionOrderResultDto> CompleteProductionOrderAsync(int productionOrderId, CancellationToken ct = default);
    /// <summary>
    /// Cancelling a Confirmed order needs manufacturing.complete as well, and a reason is recorded.
    /// </summary>
    Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string reason, CancellationToken ct = default);
}
