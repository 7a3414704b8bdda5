using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Client contract for selective data reset.
/// </summary>
public interface IDataResetApiClient
{
    /// <summary>
    /// Groups of data that can be reset.
    /// </summary>
    Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default);

    /// <summary>Selection closure: picking a group always pulls in its dependent groups.</summary>
    IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys);

    /// <summary>Why the keys cannot be reset together, or null when resettable.</summary>
    Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default);

    /// <summary>
    /// Send the key set after WithRequiredGroups has closed it; the password re-confirms the user
    /// for this destructive action.
    /// </summary>
    Task<DataResetResultDto> ResetAsync(IReadOnlyCollection<string> keys, int userId, string password,
        string? backupFolder, CancellationToken ct = default);
}
