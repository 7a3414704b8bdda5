using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client contract for currency lookup over the WebAPI.</summary>
public interface ICurrencyApiClient
{
    /// <summary>
    /// Currencies are lookup data only, so this contract offers no writes.
    /// </summary>
    Task<List<CurrencyDto>> GetAllAsync(CancellationToken ct = default);
}
