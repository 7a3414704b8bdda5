using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Backups and restores of the live database.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// Makes a manual backup in the given folder; the keep count applies only to automatic backups.
    /// </summary>
    Task<BackupResultDto> BackupNowAsync(string backupFolder, CancellationToken ct = default);
    /// <summary>
    /// Creates an automatic backup, keeping <paramref name="keep"/> of them.
    /// </summary>
    Task<BackupResultDto> BackupAutomaticAsync(string backupFolder, int keep, CancellationToken ct = default);
    /// <summary>
    /// The backup files already in the folder.
    /// </summary>
    Task<IReadOnlyList<BackupFileDto>> ListBackupsAsync(string backupFolder, CancellationToken ct = default);
    /// <summary>
    /// Used when no folder is chosen.
    /// </summary>
    string GetDefaultBackupFolder();

    /// <summary>Reads a backup's details without touching the live database.</summary>
    Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Restores a backup over the live database, with a safety backup of the current
    /// database written to <paramref name="safetyBackupFolder"/>.
    /// </summary>
    Task<RestoreResultDto> RestoreAsync(
        string filePath,
        string safetyBackupFolder,
        int? requestedByUserId,
        CancellationToken ct = default);
}
