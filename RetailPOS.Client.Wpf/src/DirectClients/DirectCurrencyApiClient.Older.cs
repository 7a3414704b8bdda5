/*
 * Implements ICurrencyApiClient in process. GetAllAsync awaits ICurrencyService.GetAllAsync and
 * copies the sequence it yields into a new List, the type the client interface requires.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Phase 28 / 23.1: direct in-process binding for <see cref="ICurrencyApiClient"/>.</summary>
public class DirectCurrencyApiClient : ICurrencyApiClient
{
    private readonly ICurrencyService _service;
    public DirectCurrencyApiClient(ICurrencyService service) => _service = service;
    public async Task<List<CurrencyDto>> GetAllAsync(CancellationToken ct = default) => (await _service.GetAllAsync(ct)).ToList();
}
