/*
 * Forwards stock adjustment creation and the recent-adjustments query to the service in process,
 * copying the recent list into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectStockAdjustmentApiClient : IStockAdjustmentApiClient
{
    private readonly IStockAdjustmentService _service;

    public DirectStockAdjustmentApiClient(IStockAdjustmentService service)
    {
        _service = service;
    }

    public Task<StockAdjustmentResultDto> CreateAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    /// <summary>
    /// count goes to the service unvalidated, and this client applies no limit of its own.
    /// </summary>
    public async Task<List<StockAdjustmentListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, ct)).ToList();
}
