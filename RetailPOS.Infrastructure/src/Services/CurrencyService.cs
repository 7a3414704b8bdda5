/*
 * Lists every currency, active or not, ordered by code and read without tracking. The IsActive
 * flag is passed along in each DTO for the caller to use.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The currencies the seed and the settings hold, for the currency pickers.</summary>
public class CurrencyService : ICurrencyService
{
    private readonly RetailPosDbContext _db;

    public CurrencyService(RetailPosDbContext db) => _db = db;

    public async Task<IReadOnlyList<CurrencyDto>> GetAllAsync(CancellationToken ct = default) =>
        await _db.Currencies.AsNoTracking()
            .OrderBy(c => c.Code)
            .Select(c => new CurrencyDto(c.Id, c.Code, c.Name, c.Symbol, c.DecimalPlaces, c.IsActive))
            .ToListAsync(ct);
}
