using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IScreenLayoutApiClient"/> used by the
/// standalone desktop build. Calls <see cref="IScreenLayoutService"/> directly
/// instead of issuing an HTTP request, so screen layouts load and save with no
/// web server and no network round-trip.
/// </summary>
public class DirectScreenLayoutApiClient : IScreenLayoutApiClient
{
    private readonly IScreenLayoutService _service;

    public DirectScreenLayoutApiClient(IScreenLayoutService service)
    {
        _service = service;
    }

    /// <summary>
    /// Both shop-wide and terminal layouts come back in one set, which keeps the choice of which
    /// one wins out of this adapter.
    /// </summary>
    public Task<ScreenLayoutSetDto> GetAsync(string screen, int terminalId, CancellationToken ct = default)
        => _service.GetAsync(screen, terminalId, ct);

    public Task SaveShopAsync(string screen, string layoutJson, CancellationToken ct = default)
        => _service.SaveShopAsync(screen, layoutJson, ct);

    public Task SaveTerminalAsync(string screen, int terminalId, string layoutJson, CancellationToken ct = default)
        => _service.SaveTerminalAsync(screen, terminalId, layoutJson, ct);

    /// <summary>
    /// Deleting the terminal layout leaves the shop layout for the same screen in place.
    /// </summary>
    public Task DeleteTerminalAsync(string screen, int terminalId, CancellationToken ct = default)
        => _service.DeleteTerminalAsync(screen, terminalId, ct);

    public Task DeleteShopAsync(string screen, CancellationToken ct = default)
        => _service.DeleteShopAsync(screen, ct);
}
