/*
 * Declares one async call that copies a backup file, given a keep count.
 */
namespace RetailPOS.Application.Services;

public interface IAutomaticBackupCopier
{
    Task CopyAsync(string backupFile, int keep, CancellationToken ct = default);
}
