/*
 * Declares one async call that lists all currencies as CurrencyDto.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface ICurrencyService
{
    Task<IReadOnlyList<CurrencyDto>> GetAllAsync(CancellationToken ct = default);
}
