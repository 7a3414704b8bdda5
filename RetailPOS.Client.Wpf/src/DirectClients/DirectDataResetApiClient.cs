/*
 * Implements the data-reset client interface by passing group lookup, required-group expansion,
 * block checks and the reset itself to the injected reset service. A caller would typically expand
 * the chosen keys with WithRequiredGroups, ask GetBlockReasonAsync whether anything stops the
 * reset, and only then call ResetAsync.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// DATA-5 — serverless (Direct) implementation of <see cref="IDataResetApiClient"/>.
/// Delegates straight to the in-process <see cref="IDataResetService"/>.
/// </summary>
public class DirectDataResetApiClient : IDataResetApiClient
{
    private readonly IDataResetService _service;

    public DirectDataResetApiClient(IDataResetService service) => _service = service;

    public Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default)
        => _service.GetGroupsAsync(ct);

    /// <summary>
    /// A synchronous pass-through; the expanded key list comes back exactly as the service builds
    /// it.
    /// </summary>
    public IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys)
        => _service.WithRequiredGroups(keys);

    /// <summary>
    /// Returns the service's nullable reason as given, so a null can stand for "not blocked".
    /// </summary>
    public Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default)
        => _service.GetBlockReasonAsync(keys, ct);

    /// <summary>
    /// The password and the nullable backup folder go to the service unchanged; this class does not
    /// check either.
    /// </summary>
    public Task<DataResetResultDto> ResetAsync(IReadOnlyCollection<string> keys, int userId,
        string password, string? backupFolder, CancellationToken ct = default)
        => _service.ResetAsync(keys, userId, password, backupFolder, ct);
}
