/*
 * Forwards backup, listing, inspection and restore calls to the backup service, adding the
 * session's user id only to the restore call. Only ListBackupsAsync copies its result into a new
 * List; the rest return the service's values or Tasks directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IBackupApiClient"/>. Delegates to IBackupService and
/// supplies the signed-in user (from <see cref="UserSessionService"/>) for the restore.
/// </summary>
public class DirectBackupApiClient : IBackupApiClient
{
    private readonly IBackupService _service;
    /// <summary>
    /// UserId is read on each restore rather than cached, so the restore is attributed to whoever
    /// is signed in when RestoreAsync runs.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectBackupApiClient(IBackupService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<BackupResultDto> BackupNowAsync(string backupFolder, CancellationToken ct = default)
        => _service.BackupNowAsync(backupFolder, ct);

    public Task<BackupResultDto> BackupAutomaticAsync(string backupFolder, int keep, CancellationToken ct = default)
        => _service.BackupAutomaticAsync(backupFolder, keep, ct);

    public async Task<List<BackupFileDto>> ListBackupsAsync(string backupFolder, CancellationToken ct = default)
        => (await _service.ListBackupsAsync(backupFolder, ct)).ToList();

    /// <summary>
    /// Synchronous, so it runs on the calling thread and returns the service's string directly.
    /// </summary>
    public string GetDefaultBackupFolder() => _service.GetDefaultBackupFolder();

    public Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default)
        => _service.InspectBackupAsync(filePath, ct);

    public Task<RestoreResultDto> RestoreAsync(string filePath, string safetyBackupFolder, CancellationToken ct = default)
        => _service.RestoreAsync(filePath, safetyBackupFolder, _session.UserId, ct);
}
