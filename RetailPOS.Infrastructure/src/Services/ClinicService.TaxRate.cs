/*
 * Picks the tax rate id for the clinic service, preferring an active zero rate and falling back to
 * the lowest active rate.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    /// <summary>
    /// The active zero-rate tax rate if one exists, otherwise the
    /// lowest-rate active tax rate.
    /// </summary>
    private async Task<int> ResolveTaxRateIdAsync(CancellationToken ct)
    {
        // All active rates are loaded sorted by rate then id, so ties go to the smaller id.
        var zeroRate = await _db.TaxRates.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Rate)
            .ThenBy(t => t.Id)
            .ToListAsync(ct);

        // With active rates 0.05 and 0.12 and no zero rate, the 0.05 row is taken.
        var id = zeroRate.FirstOrDefault(t => t.Rate == 0m) ?? zeroRate.FirstOrDefault();
        // Inactive rates are ignored, so this also throws when only inactive rates exist.
        if (id is null)
            throw new InvalidOperationException(
                "No tax rate exists - add one under Products > Tax Rates first.");

        return id.Id;
    }
}
