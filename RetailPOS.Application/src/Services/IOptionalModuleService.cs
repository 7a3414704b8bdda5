using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Optional-module enable/disable flags — keyed by a
/// <c>RetailPOS.Domain.Constants.OptionalModules</c> constant.
/// </summary>
public interface IOptionalModuleService
{
    /// Returns every known module with its current enabled flag, fall-back to
    /// <c>OptionalModules.Defaults</c> for any module never saved yet.
    Task<IReadOnlyList<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default);

    /// Persists the enabled flag. Throws when the key doesn't come from
    /// <c>OptionalModules.All</c> (unknown module).
    Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default);

    /// Convenience for "is this module switched on?" — the value non-optional
    /// feature code (screens/JS gating) reads before showing optional-module UI.
    Task<bool> IsModuleEnabledAsync(string moduleCode, CancellationToken ct = default);
}
