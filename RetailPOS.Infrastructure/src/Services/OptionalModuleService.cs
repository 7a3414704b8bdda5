using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// <see cref="IOptionalModuleService"/> implementation — see that interface for the full design rationale.
/// </summary>
public class OptionalModuleService : IOptionalModuleService
{
    /// <summary>Every optional module the application ships, hardcoded here rather than in a database table, so
    /// adding a future optional module is one new row here plus the actual feature behind it. Modules with
    /// <c>IsImplemented = false</c> can never be enabled.</summary>
    private static readonly (string Code, string DisplayName, string Description, bool IsImplemented)[] KnownModules =
    [
        ("Production", "Production Management",
            "Bills of Materials and Production Orders — turn raw materials into finished goods with full stock and costing accuracy.",
            IsImplemented: true),
    ];

    private readonly RetailPosDbContext _db;

    public OptionalModuleService(RetailPosDbContext db) => _db = db;

    public async Task<IReadOnlyList<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default)
    {
        // No persisted row at all for a module means "disabled" — matches the simplest, safest default for a
        // brand-new client that simply hasn't gone through Settings yet.
        var enabledStates = await _db.OptionalModuleSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.ModuleCode, s => s.IsEnabled, ct);

        // A module counts as enabled only when it is implemented and its stored flag is true. A
        // missing row reads as false.
        return KnownModules.Select(m => new OptionalModuleDto(
            m.Code,
            m.DisplayName,
            m.Description,
            m.IsImplemented,
            m.IsImplemented && (enabledStates.GetValueOrDefault(m.Code))
        )).ToList();
    }

    public async Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default)
    {
        var known = KnownModules.FirstOrDefault(m => m.Code == moduleCode);
        // FirstOrDefault on this tuple array returns a default tuple whose Code is null, so a null
        // Code means the code is unknown.
        if (known.Code == null || !known.IsImplemented)
            throw new InvalidOperationException($"'{moduleCode}' is not available in this version of the software yet.");

        var row = await _db.OptionalModuleSettings.FirstOrDefaultAsync(s => s.ModuleCode == moduleCode, ct);
        // The first toggle of a module creates its row. Later toggles update that row.
        if (row == null)
        {
            row = new OptionalModuleSettings { ModuleCode = moduleCode };
            _db.OptionalModuleSettings.Add(row);
        }
        row.IsEnabled = isEnabled;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> IsModuleEnabledAsync(string moduleCode, CancellationToken ct = default)
    {
        var known = KnownModules.FirstOrDefault(m => m.Code == moduleCode);
        // Unknown or unimplemented modules always report disabled, even if a stored row says
        // enabled.
        if (known.Code == null || !known.IsImplemented) return false;

        var row = await _db.OptionalModuleSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.ModuleCode == moduleCode, ct);
        return row?.IsEnabled ?? false;
    }
}
