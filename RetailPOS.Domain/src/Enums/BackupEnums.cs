/*
 * Backup enums: whether a backup was manual or scheduled, where it is stored, and its outcome.
 */
namespace RetailPOS.Domain.Enums;

public enum BackupType
{
    Manual = 0,
    Scheduled = 1
}

public enum BackupLocation
{
    Local = 0,
    GoogleDrive = 1,
    OneDrive = 2
}

public enum BackupStatus
{
    Completed = 0,
    Failed = 1,
    InProgress = 2
}
