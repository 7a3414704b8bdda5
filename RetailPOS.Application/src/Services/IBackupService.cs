using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Database backup & restore. Owns the magic/zip container format; Infrastructure
/// moves bytes. Implementations call RetailPosContext.Database.SetDbConnection(null) and
/// ClearAllPools() when file handles must be released (Infrastructure-only APIs).
/// </summary>
public interface IBackupService
{
    /// <summary>Writes a fully consistent .rpbak to the chosen folder via the SQLite backup API.</summary>
    Task<BackupResultDto> BackupNowAsync(string backupFolder, CancellationToken ct = default);

    /// <summary>Writes a straight-copy .rpbak in the managed automatic folder and prunes to the newest N.</summary>
    Task<BackupResultDto> BackupAutomaticAsync(string backupFolder, int keep, CancellationToken ct = default);

    /// <summary>Newest-first list of .rpbak files in the folder (empty when the folder doesn't exist).</summary>
    Task<IReadOnlyList<BackupFileDto>> ListBackupsAsync(string backupFolder, CancellationToken ct = default);

    /// <summary>Recommended folder for NEW backup files: Documents\Easy Billing POS\Backups.</summary>
    string GetDefaultBackupFolder();

    /// <summary>Validates a .rpbak (container, entry chain, DB integrity) without restoring.</summary>
    Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Validates first (abort before touching anything), safety-copies the current DB
    /// into <paramref name="safetyBackupFolder"/>, then restores over the live file.
    /// </summary>
    Task<RestoreResultDto> RestoreAsync(string filePath, string safetyBackupFolder,
                                        int? requestedByUserId,
                                        CancellationToken ct = default);
}
