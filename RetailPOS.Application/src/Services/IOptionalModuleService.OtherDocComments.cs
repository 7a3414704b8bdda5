/*
 * Declares how callers list optional modules and read or change each module's enabled flag, with
 * every module picked by its string code.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Administrator-controlled enable/disable per optional module.
/// </summary>
public interface IOptionalModuleService
{
    Task<IReadOnlyList<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default);
    Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default);
    /// <summary>
    /// Gives only the flag for one code, not the module's details from GetModulesAsync.
    /// </summary>
    Task<bool> IsModuleEnabledAsync(string moduleCode, CancellationToken ct = default);
}
