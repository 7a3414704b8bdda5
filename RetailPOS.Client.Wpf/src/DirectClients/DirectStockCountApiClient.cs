using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the stock count service; the count is stamped with the signed-in user.
/// </summary>
public class DirectStockCountApiClient : IStockCountApiClient
{
    private readonly IStockCountService _service;
    private readonly UserSessionService _session;

    public DirectStockCountApiClient(IStockCountService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<decimal> GetSystemQtyAsync(int productId, int warehouseId, CancellationToken ct = default)
        => _service.GetSystemQtyAsync(productId, warehouseId, ct);

    public Task<StockCountResultDto> CreateAsync(CreateStockCountDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, _session.UserId ?? 0, ct);

    public async Task<List<StockCountListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, ct)).ToList();
}
