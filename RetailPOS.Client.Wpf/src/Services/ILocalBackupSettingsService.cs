namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Remembers which folder the user last picked for database backups and
/// restores. Backed by DevicePreferences so the choice survives restarts,
/// which in turn makes the file-dialog "already open" behaviour work
/// sensibly across the open/save/restore flow.
/// </summary>
public interface ILocalBackupSettingsService
{
    /// <summary>
    /// Returns the remembered backup folder so file dialogs reopen where the user left off.
    /// </summary>
    string GetLastFolder();
    void SaveLastFolder(string folder);
}
