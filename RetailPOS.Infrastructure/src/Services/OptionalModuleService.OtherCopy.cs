/*
 * Combines a fixed in-code list of modules with per-module on/off flags stored in
 * OptionalModuleSettings. A module counts as enabled only when it is in KnownModules, is marked
 * SoftwareAvailable, and has a stored flag set to true. Listing, checking and setting all apply
 * that gate, and setting creates the settings row on first use.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class OptionalModuleService : IOptionalModuleService
{
    private readonly RetailPosDbContext _db;

    /// <summary>
    /// Registry of optional modules known to this version of the software —
    /// (moduleCode, displayName, description, softwareAvailable). Whether a module is
    /// switched on is stored in OptionalModuleSettings.
    /// </summary>
    private static readonly (string Code, string Name, string Description, bool SoftwareAvailable)[] KnownModules =
    [
        (
            "Production",
            "Production Management",
            "Bills of Materials and Production Orders — turn raw materials into finished goods with full stock and costing accuracy.",
            SoftwareAvailable: true)
    ];

    public OptionalModuleService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default)
    {
        // A module with no settings row maps to false through GetValueOrDefault; duplicate
        // ModuleCode rows would make ToDictionaryAsync throw.
        var enabledStates = await _db.OptionalModuleSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.ModuleCode, s => s.IsEnabled, ct);

        return KnownModules
            .Select(m => new OptionalModuleDto(
                m.Code,
                m.Name,
                m.Description,
                m.SoftwareAvailable,
                IsEnabled: m.SoftwareAvailable && enabledStates.GetValueOrDefault(m.Code)))
            .ToList();
    }

    public async Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default)
    {
        var known = KnownModules.FirstOrDefault(m => m.Code == moduleCode);
        // FirstOrDefault on a tuple array returns a default tuple when nothing matches, so a null
        // Code means the code is unknown; matching is exact and case-sensitive.
        if (known.Code == null || !known.SoftwareAvailable)
        {
            throw new InvalidOperationException($"'{moduleCode}' is not available in this version of the software yet.");
        }

        var settings = await _db.OptionalModuleSettings.FirstOrDefaultAsync(s => s.ModuleCode == moduleCode, ct);
        // The row is created lazily on the first change, so GetModulesAsync and
        // IsModuleEnabledAsync must treat a missing row as disabled.
        if (settings == null)
        {
            settings = new OptionalModuleSettings { ModuleCode = moduleCode };
            _db.OptionalModuleSettings.Add(settings);
        }

        settings.IsEnabled = isEnabled;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> IsModuleEnabledAsync(string moduleCode, CancellationToken ct = default)
    {
        var known = KnownModules.FirstOrDefault(m => m.Code == moduleCode);
        // Unknown or unavailable modules report false without a database query, even if a row for
        // them exists.
        if (known.Code == null || !known.SoftwareAvailable)
        {
            return false;
        }

        var settings = await _db.OptionalModuleSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.ModuleCode == moduleCode, ct);

        return settings?.IsEnabled == true;
    }
}
