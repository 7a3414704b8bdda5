/*
 * Implements the currency client interface with one call that awaits the injected service's
 * currency list and copies it into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Serverless (Direct) implementation of ICurrencyApiClient.
/// </summary>
public class DirectCurrencyApiClient : ICurrencyApiClient
{
    private readonly ICurrencyService _service;

    public DirectCurrencyApiClient(ICurrencyService service) { _service = service; }

    public async Task<List<CurrencyDto>> GetAllAsync(CancellationToken ct = default)
        => (await _service.GetAllAsync(ct)).ToList();
}
