using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services
{
    public class TaxComplianceModuleService : ITaxComplianceModuleService
    {
        /// <summary>
        /// The full catalog of provider packages this software version knows about.
        /// <c>IsImplemented</c> is the single source of truth for "can a customer
        /// turn this on".
        /// </summary>
        private static readonly (string Code, string Name, string Country, bool IsImplemented)[] KnownProviders =
        [
            ("FBR", "FBR Digital Invoicing", "Pakistan", IsImplemented: true),
            ("ZATCA", "ZATCA E-Invoicing (Phase 2)", "Saudi Arabia", IsImplemented: true),
        ];

        private readonly RetailPosDbContext _db;

        public TaxComplianceModuleService(RetailPosDbContext db)
        {
            _db = db;
        }

        public async Task<IReadOnlyList<TaxComplianceModuleDto>> GetModulesAsync(CancellationToken ct = default)
        {
            var enabledStates = await _db.TaxComplianceModuleSettings.AsNoTracking()
                .ToDictionaryAsync(s => s.ProviderCode, s => s.IsEnabled, ct);

            // The providers listed always come from the catalog rather than the database, and a
            // provider only counts as enabled if it is implemented and has a stored row with
            // IsEnabled set. A missing row counts as disabled.
            return KnownProviders.Select(p => new TaxComplianceModuleDto(
                p.Code,
                p.Name,
                p.Country,
                p.IsImplemented,
                p.IsImplemented && enabledStates.GetValueOrDefault(p.Code))).ToList();
        }

        public async Task SetModuleEnabledAsync(string providerCode, bool isEnabled, CancellationToken ct = default)
        {
            var known = KnownProviders.FirstOrDefault(p => p.Code == providerCode);
            // Using FirstOrDefault on a tuple array returns a default tuple whose Code is null,
            // and that is how an unknown provider code is detected.
            if (known.Code == null || !known.IsImplemented)
            {
                throw new InvalidOperationException($"'{providerCode}' is not available in this version of the software yet.");
            }

            // A provider with no row yet gets one created here; otherwise the existing tracked row
            // is updated.
            var setting = await _db.TaxComplianceModuleSettings.FirstOrDefaultAsync(s => s.ProviderCode == providerCode, ct);
            if (setting == null)
            {
                setting = new TaxComplianceModuleSettings { ProviderCode = providerCode };
                _db.TaxComplianceModuleSettings.Add(setting);
            }

            setting.IsEnabled = isEnabled;
            await _db.SaveChangesAsync(ct);
        }

        public async Task<IReadOnlyList<string>> GetEnabledProviderCodesAsync(CancellationToken ct = default)
        {
            // Intersect stored rows with the known catalog, not just "any row that
            // exists and is enabled" — guards against a stray row for a provider
            // that was since removed from a future copy of this software.
            var availableCodes = KnownProviders.Where(p => p.IsImplemented).Select(p => p.Code).ToHashSet();

            // Contains on an in-memory set is translated by EF Core into a SQL IN list, so the
            // filtering happens in the database.
            return await _db.TaxComplianceModuleSettings.AsNoTracking()
                .Where(s => s.IsEnabled && availableCodes.Contains(s.ProviderCode))
                .Select(s => s.ProviderCode)
                .ToListAsync(ct);
        }
    }
}
