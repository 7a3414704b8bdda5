namespace RetailPOS.Client.Wpf.Services.Backup;

using System.IO;
using System.Text.Json;

/// <summary>
/// How the app puts its backups somewhere a lost PC cannot take with it.
///
/// The local .bak remains the primary copy (a restore reads straight from it);
/// the copies are for the day the computer is stolen, burns, or its disk dies.
///
/// Two mechanisms, independent:
///   - a cloud SYNC FOLDER: Google Drive for Desktop, OneDrive, iCloud Drive,
///     Dropbox or a mapped NAS share appears in Explorer as a folder, and simply
///     writing the file there uploads it.
///   - the GOOGLE DRIVE API, for shops that want a copy in Drive without desktop
///     software installed.
///
/// Either or both can be on.
/// </summary>
public sealed record CloudBackupSettings
{
    /// <summary>
    /// Root of the cloud sync folder; backups go into a folder of their own inside it
    /// (see <see cref="CloudFolders.BackupFolderIn"/>). Empty = off.
    /// </summary>
    public string CloudFolder { get; init; } = "";

    /// <summary>Also upload to Google Drive.</summary>
    public bool UploadToGoogleDrive { get; init; }

    /// <summary>The Google OAuth client and endpoints, and the account signed in (see <see cref="GoogleDriveUploader"/>).</summary>
    public GoogleDriveSettings GoogleDrive { get; init; } = new();

    /// <summary>One line describing the last copy — shown to the operator, and the only trace a failure leaves.</summary>
    public string LastResult { get; init; } = "";

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, gives defaults. Load never throws.
    /// </summary>
    public static CloudBackupSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<CloudBackupSettings>(File.ReadAllText(FilePath)) ?? new CloudBackupSettings()
                : new CloudBackupSettings();
        }
        catch { return new CloudBackupSettings(); }
    }

    /// <summary>
    /// Unlike Load, Save can throw. CopyAsync catches it.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The settings are written to a temporary file and then moved over the real one. A reader
        // sees the old settings or the new ones whole, never partial JSON.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// CommonApplicationData is shared by every Windows account on the computer, so all users share
    /// one settings file.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia", "cloud-backup.json");
}

/// <summary>
/// Direct upload to Google Drive: the OAuth client of this installation and Google's endpoints
/// (Google's public ones unless pointed elsewhere), then the account signed in and its tokens.
/// With no client id the direct upload is not offered.
/// </summary>
public sealed record GoogleDriveSettings
{
    public string ClientId { get; init; } = "";

    /// <summary>Google issues desktop clients a secret too (not a secret in an installed program); sent when set.</summary>
    public string ClientSecret { get; init; } = "";

    public string AuthorizationEndpoint { get; init; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string TokenEndpoint { get; init; } = "https://oauth2.googleapis.com/token";
    public string UserInfoEndpoint { get; init; } = "https://openidconnect.googleapis.com/v1/userinfo";
    public string UploadEndpoint { get; init; } = "https://www.googleapis.com/upload/drive/v3/files";
    public string FilesEndpoint { get; init; } = "https://www.googleapis.com/drive/v3/files";

    /// <summary>The connected account's e-mail; null while none is connected.</summary>
    public string? Email { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTime AccessTokenExpiresUtc { get; init; }
}
