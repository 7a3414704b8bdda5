/*
 * Serves the backup client interface in-process by forwarding to the backup service, and supplies
 * the current session's user id to restores. Backup and listing calls pass the optional folder
 * through unchanged, and listing copies the result into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectBackupApiClient : IBackupApiClient
{
    private readonly IBackupService _service;
    private readonly UserSessionService _session;

    public DirectBackupApiClient(IBackupService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<BackupResultDto> BackupNowAsync(string? backupFolder, CancellationToken ct = default)
        => _service.BackupNowAsync(backupFolder, ct);

    public Task<BackupResultDto> BackupAutomaticAsync(string? backupFolder, int keep, CancellationToken ct = default)
        => _service.BackupAutomaticAsync(backupFolder, keep, ct);

    public async Task<List<BackupFileDto>> ListBackupsAsync(string? backupFolder, CancellationToken ct = default)
        => [.. await _service.ListBackupsAsync(backupFolder, ct)];

    public string GetDefaultBackupFolder() => _service.GetDefaultBackupFolder();

    public Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default)
        => _service.InspectBackupAsync(filePath, ct);

    /// <summary>
    /// UserId is read when RestoreAsync is called, not at construction, so the restore is tied to
    /// whoever is in the session at that moment.
    /// </summary>
    public Task<RestoreResultDto> RestoreAsync(string filePath, string? safetyBackupFolder, CancellationToken ct = default)
        => _service.RestoreAsync(filePath, safetyBackupFolder, _session.UserId, ct);
}
