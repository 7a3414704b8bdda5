using GoogleDrive;
using RetailPOS.Client.Wpf.Services.Backup;

namespace RetailPOS.Tests.Backup;

/// <summary>
/// The Backup Center's Google upload: GoogleDriveUploader signs in through the local Google
/// stand-in, pointed there by the cloud backup settings, and CloudBackupCopier uploads to it.
/// The settings file is the program's own; whatever was in it is put back afterwards.
/// </summary>
public sealed class GoogleDriveBackupTests : IAsyncLifetime
{
    /// <summary>
    /// The file sits under the machine-wide application data folder, so tests write over whatever
    /// the installed program keeps there; the saved copy restores it.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia", "cloud-backup.json");

    private readonly string _folder = Directory.CreateTempSubdirectory("gdrive-").FullName;
    private readonly HttpClient _browser = new();
    private LocalGoogleDrive _google = null!;
    private string? _savedSettings;

    public async Task InitializeAsync()
    {
        // Null records that no file existed, so DisposeAsync deletes the one Save writes instead
        // of restoring text.
        _savedSettings = File.Exists(SettingsFile) ? await File.ReadAllTextAsync(SettingsFile) : null;
        _google = await LocalGoogleDrive.StartAsync("owner@shop.test");
        var at = _google.BaseUri;
        new CloudBackupSettings
        {
            GoogleDrive = new GoogleDriveSettings
            {
                ClientId = "retailpos-desktop",
                AuthorizationEndpoint = at + "/o/oauth2/v2/auth",
                TokenEndpoint = at + "/token",
                UserInfoEndpoint = at + "/v1/userinfo",
                UploadEndpoint = at + "/upload/drive/v3/files",
                FilesEndpoint = at + "/drive/v3/files",
            },
        }.Save();
        // The "browser" follows the sign-in page's redirect back to the uploader's listener.
        GoogleDriveUploader.OpenBrowser = url => _ = _browser.GetAsync(url);
    }

    public async Task DisposeAsync()
    {
        if (_savedSettings is null) File.Delete(SettingsFile);
        else await File.WriteAllTextAsync(SettingsFile, _savedSettings);
        await _google.DisposeAsync();
        _browser.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Backup(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "backup " + name);
        return path;
    }

    [Fact]
    public async Task Connected_uploads_keep_the_newest_copies_in_drive()
    {
        Assert.Equal("owner@shop.test", await GoogleDriveUploader.ConnectAsync());
        Assert.True(GoogleDriveUploader.IsConnected);

        var names = new[] { "Auto_20260801_030000_a.bak", "Auto_20260802_030000_b.bak", "Auto_20260803_030000_c.bak" };
        foreach (var name in names)
        {
            var lines = await CloudBackupCopier.CopyToCloudAsync(Backup(name), 2,
                CloudBackupSettings.Load() with { UploadToGoogleDrive = GoogleDriveUploader.IsConnected });
            Assert.Equal("Uploaded to Google Drive: " + name + ".", Assert.Single(lines));
        }

        // Ordering by name is ordering by time, because each name carries its date and time as
        // yyyyMMdd_HHmmss.
        var kept = _google.Files.OrderBy(f => f.Name).ToList();
        Assert.Equal(names[1..], kept.Select(f => f.Name));
        Assert.All(kept, f => Assert.Equal("owner@shop.test", f.Account));
        // kept[1] is the "_c" backup, whose content is the text Backup wrote for it.
        Assert.Equal("backup " + names[2], System.Text.Encoding.UTF8.GetString(kept[1].Content));
    }

    [Fact]
    public async Task An_upload_without_a_connected_account_is_refused()
    {
        // Connecting first means the refusal follows a disconnect of a signed-in account rather
        // than an account that was never set up.
        await GoogleDriveUploader.ConnectAsync();
        await GoogleDriveUploader.DisconnectAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => GoogleDriveUploader.UploadAsync(Backup("Auto_20260801_030000_a.bak"), 2));

        Assert.Equal("No Google account is connected.", error.Message);
        Assert.Empty(_google.Files);
    }
}
