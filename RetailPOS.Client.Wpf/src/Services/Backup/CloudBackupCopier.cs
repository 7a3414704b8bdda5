namespace RetailPOS.Client.Wpf.Services.Backup;

/// <summary>
/// Puts backup files in the cloud — called once a backup has been written locally, so
/// the cloud copy is never a substitute for this computer's own file.
///
/// Two independent destinations, either or both: a cloud sync folder (Google Drive for
/// Desktop, OneDrive, iCloud, Dropbox, a NAS share) and the Google Drive API directly.
/// A failure on either side is reported rather than raised: it means something worth
/// knowing, never that the backup did not happen.
/// </summary>
public sealed class CloudBackupCopier : RetailPOS.Application.Services.IAutomaticBackupCopier
{
    /// <summary>
    /// With no destination configured or available there are no lines, so the previous LastResult
    /// is kept.
    /// </summary>
    public async Task CopyAsync(string backupFile, int keep, CancellationToken ct = default)
    {
        var settings = CloudBackupSettings.Load();
        var lines = await CopyToCloudAsync(backupFile, keep, settings, ct);
        if (lines.Count == 0) return;

        try
        {
            // Settings are read again so that only LastResult changes on whatever is on disk now.
            // The stamp is local time to the minute.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            (CloudBackupSettings.Load() with { LastResult = $"{stamp}  " + string.Join("  ", lines) }).Save();
        }
        catch { /* recording the outcome must not fail the backup */ }
    }

    /// <summary>Copies one backup file to every configured cloud destination.</summary>
    public static async Task<List<string>> CopyToCloudAsync(
        string backupFile, int keep, CloudBackupSettings settings, CancellationToken ct = default)
    {
        var lines = new List<string>();

        // Each destination has its own try, so one failing never skips the other. Errors become
        // lines.
        if (!string.IsNullOrWhiteSpace(settings.CloudFolder))
        {
            try
            {
                // Task.Run keeps the synchronous file copy off the caller's thread. The token only
                // stops it before it starts.
                var target = await Task.Run(() => CloudFolders.CopyBackup(backupFile, settings.CloudFolder, keep), ct);
                lines.Add("Copied to " + target + ".");
            }
            catch (Exception ex) { lines.Add("Copy to the cloud folder failed: " + ex.Message); }
        }

        // When either condition is false the upload is skipped silently and no line is added.
        if (settings.UploadToGoogleDrive && GoogleDriveUploader.IsConnected)
        {
            try
            {
                var name = await GoogleDriveUploader.UploadAsync(backupFile, keep, ct);
                lines.Add("Uploaded to Google Drive: " + name + ".");
            }
            catch (Exception ex) { lines.Add("Google Drive upload failed: " + ex.Message); }
        }

        return lines;
    }
}
