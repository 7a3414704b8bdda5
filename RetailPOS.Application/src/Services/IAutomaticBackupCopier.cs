using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Copies an automatic backup to the configured destination (a folder or a network
/// share) and keeps only the newest N copies there. Implemented
/// in Infrastructure with plain System.IO — no OS plumbing, so it's unit-testable
/// and obeys "no shell". The caller treats failures as non-fatal: a copy problem
/// must never make an otherwise-good local backup "fail".
/// </summary>
public interface IAutomaticBackupCopier
{
    /// <summary>
    /// keep is how many of the newest copies stay at the destination, so keep 5 leaves five files
    /// there.
    /// </summary>
    Task CopyAsync(string backupFile, int keep, CancellationToken ct = default);
}
