using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>HTTP client for database backup over the WebAPI.</summary>
public interface IBackupApiClient
{
    /// <summary>Backs the database up now.</summary>
    Task<BackupResultDto> BackupNowAsync(string backupFolder, CancellationToken ct = default);

    /// <summary>Automatic backup with retention — keeps the newest <paramref name="keep"/> files.</summary>
    Task<BackupResultDto> BackupAutomaticAsync(string backupFolder, int keep, CancellationToken ct = default);

    /// <summary>Lists existing backups.</summary>
    Task<List<BackupFileDto>> ListBackupsAsync(string backupFolder, CancellationToken ct = default);

    /// <summary>Default folder for backups.</summary>
    string GetDefaultBackupFolder();

    /// <summary>Reads a backup file's metadata WITHOUT restoring it.</summary>
    Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default);

    /// <summary>Restores the live database from a backup file.</summary>
    Task<RestoreResultDto> RestoreAsync(string filePath, string safetyBackupFolder, CancellationToken ct = default);
}
