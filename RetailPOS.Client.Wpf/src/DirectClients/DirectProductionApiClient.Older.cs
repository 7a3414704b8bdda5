/*
 * Gives the desktop client in-process access to bills of materials and production orders by
 * forwarding each call to the injected production service. Calls that return one result hand back
 * the service task directly. List calls await the service and copy its sequence into a new List,
 * because the interface promises List results. No argument is checked or altered here, so checks
 * such as a non-positive quantity or an unknown warehouse are left to the service.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectProductionApiClient : IProductionApiClient
{
    private readonly IProductionService _service;
    public DirectProductionApiClient(IProductionService service) => _service = service;

    public Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default)
        => _service.CreateBomAsync(dto, ct);

    public async Task<List<BomListItemDto>> GetBomsAsync(CancellationToken ct = default)
        => (await _service.GetBomsAsync(ct)).ToList();

    public Task<BomResultDto> GetBomByIdAsync(int id, CancellationToken ct = default)
        => _service.GetBomByIdAsync(id, ct);

    public Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default)
        => _service.SetBomActiveAsync(id, isActive, ct);

    /// <summary>
    /// The quantity is a decimal and passes through untouched, so fractional production quantities
    /// reach the service exactly as entered.
    /// </summary>
    public async Task<List<MaterialAvailabilityDto>> CheckMaterialAvailabilityAsync(
        int billOfMaterialId, decimal qtyToProduce, int warehouseId, CancellationToken ct = default)
        => (await _service.CheckMaterialAvailabilityAsync(billOfMaterialId, qtyToProduce, warehouseId, ct)).ToList();

    public Task<ProductionOrderResultDto> CreateProductionOrderAsync(CreateProductionOrderDto dto, CancellationToken ct = default)
        => _service.CreateProductionOrderAsync(dto, ct);

    public async Task<List<ProductionOrderListItemDto>> GetProductionOrdersAsync(CancellationToken ct = default)
        => (await _service.GetProductionOrdersAsync(ct)).ToList();

    public Task<ProductionOrderResultDto> GetProductionOrderByIdAsync(int id, CancellationToken ct = default)
        => _service.GetProductionOrderByIdAsync(id, ct);

    public Task<ProductionOrderResultDto> CompleteProductionOrderAsync(int productionOrderId, CancellationToken ct = default)
        => _service.CompleteProductionOrderAsync(productionOrderId, ct);

    public Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string reason, CancellationToken ct = default)
        => _service.CancelProductionOrderAsync(productionOrderId, reason, ct);
}
