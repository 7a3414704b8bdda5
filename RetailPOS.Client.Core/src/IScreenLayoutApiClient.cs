/*
 * Reads and writes screen-layout JSON at two scopes, the whole shop and one terminal. GetAsync
 * takes both the screen and the terminal id, so one call returns the layout set for that terminal.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>API client for screen-layout override persistence (key-wise overrides per terminal + shop).</summary>
public interface IScreenLayoutApiClient
{
    Task<ScreenLayoutSetDto?> GetAsync(string screen, int terminalId, CancellationToken ct = default);

    Task SaveShopAsync(string screen, string layoutJson, CancellationToken ct = default);

    Task SaveTerminalAsync(string screen, int terminalId, string layoutJson, CancellationToken ct = default);

    Task DeleteTerminalAsync(string screen, int terminalId, CancellationToken ct = default);

    Task DeleteShopAsync(string screen, CancellationToken ct = default);
}
