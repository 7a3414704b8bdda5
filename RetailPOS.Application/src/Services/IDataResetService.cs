using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

/// <summary>
/// Selective transactional reset: wipes the ticked data groups (dependency-ordered deletes),
/// reseeds the affected sequences, and keeps masters / setups / users / permissions.
/// </summary>
public interface IDataResetService
{
    /// <summary>Selectable groups with per-group record counts.</summary>
    Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default);

    /// <summary>
    /// <paramref name="keys"/> with the required parent groups pulled in.
    /// </summary>
    IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys);

    /// <summary>
    /// Returns the human-readable reason this selection cannot be reset yet, or null when
    /// it's allowed.
    /// </summary>
    Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default);

    /// <summary>
    /// Wipes the selected groups together. <paramref name="password"/> is the caller's password
    /// used for verification; <paramref name="backupFolder"/> receives the pre-reset backup.
    /// </summary>
    Task<DataResetResultDto> ResetAsync(IReadOnlyCollection<string> keys, int userId, string? password, string backupFolder, CancellationToken ct = default);
}
