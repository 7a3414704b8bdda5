/*
 * Implements IDataResetApiClient by passing each call to an IDataResetService in the same process,
 * with no changes. WithRequiredGroups is synchronous, and the other methods return the service's
 * tasks.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectDataResetApiClient : IDataResetApiClient
{
    private readonly IDataResetService _service;

    public DirectDataResetApiClient(IDataResetService service)
    {
        _service = service;
    }

    public Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default)
        => _service.GetGroupsAsync(ct);

    public IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys)
        => _service.WithRequiredGroups(keys);

    public Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default)
        => _service.GetBlockReasonAsync(keys, ct);

    /// <summary>
    /// The user id, password and optional backup folder go to the service untouched. This client
    /// does no checking of its own before the reset runs.
    /// </summary>
    public Task<DataResetResultDto> ResetAsync(IReadOnlyCollection<string> keys, int userId, string password, string? backupFolder, CancellationToken ct = default)
        => _service.ResetAsync(keys, userId, password, backupFolder, ct);
}
