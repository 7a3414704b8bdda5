/*
 * Connects the production views to the in-process production service for bills of materials and
 * production orders. Single-record and command methods return the service's task directly. The
 * three list methods await the service and copy its result into a List to match the client
 * interface. The adapter holds only the service reference given to its constructor.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Desktop direct-mode adapter for PRODUCTION (recipes + production orders).
/// Forwards every call to the local <see cref="IProductionService"/>.
/// Views always call the <see cref="IProductionApiClient"/> abstraction.
/// </summary>
public class DirectProductionApiClient : IProductionApiClient
{
    private readonly IProductionService _service;

    public DirectProductionApiClient(IProductionService service)
    {
        _service = service;
    }

    public Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default)
        => _service.CreateBomAsync(dto, ct);

    /// <summary>
    /// Because this method is async, an exception from the service reaches the caller inside the
    /// returned task rather than at the call. This holds whether the service throws before
    /// returning its task or while the task runs.
    /// </summary>
    public async Task<List<BomListItemDto>> GetBomsAsync(CancellationToken ct = default)
        => (await _service.GetBomsAsync(ct)).ToList();

    public Task<BomResultDto> GetBomByIdAsync(int id, CancellationToken ct = default)
        => _service.GetBomByIdAsync(id, ct);

    public Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default)
        => _service.SetBomActiveAsync(id, isActive, ct);

    /// <summary>
    /// The bill of materials id, the quantity to produce and the warehouse id are forwarded
    /// unchanged, and the availability rows come back as a new List.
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

    public Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string? reason, CancellationToken ct = default)
        => _service.CancelProductionOrderAsync(productionOrderId, reason, ct);
}
