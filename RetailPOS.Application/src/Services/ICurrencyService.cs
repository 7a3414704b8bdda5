/*
 * Defines one asynchronous, cancellable call that reads currency reference data as a read-only
 * list.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Currency reference data.</summary>
public interface ICurrencyService
{
    Task<IReadOnlyList<CurrencyDto>> GetAllAsync(CancellationToken ct = default);
}
