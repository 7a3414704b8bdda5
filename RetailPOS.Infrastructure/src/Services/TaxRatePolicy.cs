using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Which tax rate a new service starts on.</summary>
internal static class TaxRatePolicy
{
    /// <summary>
    /// The highest standard-rated active rate (the country's ordinary VAT), else the first active
    /// rate; 0 when there is none.
    /// </summary>
    public static int ChooseDefaultRateId(IReadOnlyList<TaxRate> rates)
    {
        var active = rates.Where(r => r.IsActive).OrderBy(r => r.Id).ToList();
        return (active.Where(r => r.VatCategory == VatCategory.Standard).OrderByDescending(r => r.Rate).FirstOrDefault()
                ?? active.FirstOrDefault())?.Id ?? 0;
    }
}
