using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Wipes the data one deliberately chooses to start again with.
/// </summary>
public interface IDataResetService
{
    /// <summary>
    /// The groups of data that can be wiped.
    /// </summary>
    Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default);

    /// <summary>The chosen groups with anything that depends on them chosen too.</summary>
    IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys);

    /// <summary>
    /// Why these groups cannot be wiped right now, or null if nothing stops it.
    /// </summary>
    Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default);

    /// <summary>
    /// Resets the chosen groups for the given user and password, with a backup to
    /// <paramref name="backupFolder"/>.
    /// </summary>
    Task<DataResetResultDto> ResetAsync(
        IReadOnlyCollection<string> keys,
        int userId,
        string password,
        string? backupFolder,
        CancellationToken ct = default);
}
