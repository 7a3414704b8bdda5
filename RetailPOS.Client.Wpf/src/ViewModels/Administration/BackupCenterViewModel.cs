/*
 * Drives the backup and restore screen: it lists backups in a chosen folder, takes manual backups,
 * edits the automatic backup schedule and cloud copy settings, and runs a guarded restore. Every
 * database call is funnelled through one semaphore (RunExclusiveAsync), so loads, saves, backups,
 * inspections and restores run one at a time. A restore goes through fixed steps: a file is picked
 * and inspected, the inspection result sets Inspection, the user types the confirmation word, then
 * RestoreNowAsync runs and the app is restarted. Computed panel and button properties are
 * refreshed by hand from the partial change hooks whenever IsBusy, Inspection, ConfirmText or
 * RestoreCompleted change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.Backup;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>Backup and restore. Restore is the most dangerous thing this program can do, so the user
/// must inspect a backup and type RESTORE before it is allowed to run.</summary>
public partial class BackupCenterViewModel : ObservableObject
{
    /// <summary>
    /// CanRunRestore compares the typed text with this word after trimming and ignoring case, so "
    /// restore " also unlocks the button.
    /// </summary>
    public const string ConfirmationWord = "RESTORE";

    private readonly IBackupApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly ILocalBackupSettingsService _localSettings;
    private readonly ISystemSettingsApiClient _settingsApi;

    /// <summary>
    /// Holds the listing from the selected folder, refilled in place by LoadCoreAsync so bound
    /// lists keep the same collection instance.
    /// </summary>
    public ObservableCollection<BackupFileDto> Backups { get; } = new();

    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string backupFolder = string.Empty;
    [ObservableProperty] private BackupFileDto? selectedBackup;
    [ObservableProperty] private string? lastBackupWarning;

    /// <summary>
    /// Inspection is the gate for the whole restore panel: when it is null, the panel, the facts
    /// and the confirmation box are all hidden.
    /// </summary>
    [ObservableProperty] private BackupInspectionDto? inspection;
    [ObservableProperty] private string confirmText = string.Empty;
    [ObservableProperty] private bool restoreCompleted;
    [ObservableProperty] private string? restoreResultMessage;

    // ── Automatic backup (this computer) ────────────────────────────────────
    [ObservableProperty] private bool autoEnabled = true;
    /// <summary>
    /// Defaults shown before the stored settings load: interval mode, every 23 hours, keep 14. The
    /// values are edited as text and only parsed in SaveScheduleAsync, so bad input stays visible
    /// in the form instead of being rejected at binding time.
    /// </summary>
    [ObservableProperty] private bool autoAtTimes;
    [ObservableProperty] private bool autoEveryHours = true;
    [ObservableProperty] private string autoTimes = "13:00, 22:00";
    [ObservableProperty] private string autoHours = "23";
    [ObservableProperty] private bool autoOnClose = true;
    [ObservableProperty] private string autoKeep = 14.ToString();
    [ObservableProperty] private string? autoStatus;
    [ObservableProperty] private string? autoNextText;
    [ObservableProperty] private bool autoRunning;

    /// <summary>
    /// Adapter passed to the status and schedule readers so they fetch each key from the system
    /// settings API.
    /// </summary>
    private Task<string?> Setting(string key) => _settingsApi.GetValueAsync(key);

    /// <summary>
    /// Fills the automatic backup fields and then the cloud copy fields. Only the first part is
    /// wrapped in try; an exception from the cloud part reaches the caller.
    /// </summary>
    private async Task LoadAutoBackupAsync()
    {
        try
        {
            var status = await AutomaticBackupStatus.ReadAsync(Setting);
            var schedule = await AutomaticBackupSchedule.ReadAsync(Setting);

            AutoEnabled = status.Enabled;
            AutoAtTimes = schedule.AtTimes;
            AutoEveryHours = !schedule.AtTimes;
            // With no stored times, the current text (initially "13:00, 22:00") is kept rather
            // than blanked, so switching to times mode has a usable example.
            if (schedule.Times.Count > 0)
                AutoTimes = string.Join(", ", schedule.Times.Select(t => t.ToString(@"hh\:mm")));
            AutoHours = schedule.EveryHours.ToString();
            AutoOnClose = schedule.OnClose;
            var keep = await Setting("Backup.Auto.Keep");
            // Falls back to 14 when the key is missing, not a number, or zero or below.
            AutoKeep = int.TryParse(keep, out var k) && k > 0 ? k.ToString() : 14.ToString();

            var last = status.LastSuccessUtc?.ToLocalTime();
            // A problem reported by Describe takes priority; otherwise the last success time is
            // shown, and with neither the line is empty.
            AutoStatus = status.Describe(DateTime.UtcNow)
                ?? (last.HasValue ? $"Last automatic backup: {last:yyyy-MM-dd HH:mm}." : null);
            // The next run is computed from the last success in local time and the current local
            // clock, and is shown only when automatic backup is enabled.
            AutoNextText = status.Enabled
                ? NextText(schedule.NextLocal(last, DateTime.Now))
                : null;
        }
        catch (Exception ex)
        {
            AutoStatus = "Could not read the automatic backup settings: " + ex.Message;
        }

        // ── Upload to Google Drive ─────────────────────────────────────────
        var cloud = CloudBackupSettings.Load();
        // Cleared before detecting again so that repeated loads do not duplicate the folder
        // choices.
        CloudFolderOptions.Clear();
        foreach (var folder in CloudFolders.Detect())
            CloudFolderOptions.Add(folder);
        CopyToCloudFolder = !string.IsNullOrWhiteSpace(cloud.CloudFolder);
        // Uses the saved folder, else the first detected folder, else empty. The tick box reflects
        // only whether a folder was saved.
        CloudFolder = cloud.CloudFolder ?? CloudFolderOptions.FirstOrDefault()?.Path ?? string.Empty;
        UploadToGoogleDrive = cloud.UploadToGoogleDrive;
        // Only fills the message if nothing is shown yet, so a result just produced by a command
        // is not replaced by the stored last result.
        CloudMessage ??= cloud.LastResult;
        RefreshGoogle();
    }

    /// <summary>
    /// Example at 21:30: a next run at 21:30:40 gives "within a minute", 22:00 gives "today 22:00",
    /// and 13:00 the next day gives "tomorrow 13:00". Anything later gives the full date. Times
    /// already in the past also count as within a minute.
    /// </summary>
    private static string NextText(DateTime next)
    {
        if (next <= DateTime.Now.AddMinutes(1)) return "Next automatic backup: within a minute.";
        if (next.Date == DateTime.Today) return $"Next automatic backup: today {next:HH:mm}";
        if (next.Date == DateTime.Today.AddDays(1)) return $"Next automatic backup: tomorrow {next:HH:mm}";
        return $"Next automatic backup: {next:yyyy-MM-dd HH:mm}";
    }

    [ObservableProperty] private bool copyToCloudFolder;
    [ObservableProperty] private string cloudFolder = string.Empty;
    public ObservableCollection<CloudFolderOption> CloudFolderOptions { get; } = new();
    [ObservableProperty] private bool uploadToGoogleDrive;
    [ObservableProperty] private string? googleStatus;
    [ObservableProperty] private bool googleConnected;
    [ObservableProperty] private string? cloudMessage;

    /// <summary>
    /// Read directly from the uploader each time it is bound; no change notification is raised for
    /// it.
    /// </summary>
    public bool GoogleAvailable => GoogleDriveUploader.IsConfigured;

    /// <summary>
    /// Produces three status texts: not configured, connected with the account email, or configured
    /// but not connected.
    /// </summary>
    private void RefreshGoogle()
    {
        GoogleConnected = GoogleDriveUploader.IsConnected;
        GoogleStatus = !GoogleDriveUploader.IsConfigured
            ? "Direct Google sign-in is not available in this version yet - use the Google Drive folder above."
            : GoogleConnected
                ? "Connected: " + GoogleDriveUploader.ConnectedEmail
                : "No Google account connected.";
    }

    [RelayCommand]
    private async Task ConnectGoogleAsync()
    {
        try
        {
            // Set before the await so the user sees the instruction while the browser sign-in is
            // pending.
            CloudMessage = "A Google sign-in page opened in the browser. Sign in and allow access, then come back here.";
            var email = await GoogleDriveUploader.ConnectAsync();
            // Upload is switched on and saved only after a successful connection; on failure the
            // previous settings stay as they were.
            UploadToGoogleDrive = true;
            SaveCloud();
            CloudMessage = "Connected to Google Drive as " + email + ".";
        }
        catch (Exception ex)
        {
            CloudMessage = "Could not connect Google Drive: " + ex.Message;
        }
        RefreshGoogle();
    }

    /// <summary>
    /// Returns false only when copying to a folder is ticked and the folder is blank or does not
    /// exist; the reason is left in CloudMessage. The stored settings are loaded first and changed
    /// with a with-expression, so fields not set here, such as the last result, are kept. Upload is
    /// stored as on only while an account is actually connected.
    /// </summary>
    private bool SaveCloud()
    {
        if (CopyToCloudFolder && (string.IsNullOrWhiteSpace(CloudFolder) || !Directory.Exists(CloudFolder)))
        {
            CloudMessage = "Choose a Google Drive or OneDrive folder that exists on this computer.";
            return false;
        }
        var settings = CloudBackupSettings.Load() with
        {
            CloudFolder = CopyToCloudFolder ? CloudFolder : null,
            UploadToGoogleDrive = UploadToGoogleDrive && GoogleDriveUploader.IsConnected,
        };
        settings.Save();
        return true;
    }

    [RelayCommand]
    private async Task DisconnectGoogleAsync()
    {
        // The account is removed first, so SaveCloud below stores upload as off even if the flag
        // were still set.
        await GoogleDriveUploader.DisconnectAsync();
        UploadToGoogleDrive = false;

        // Once disconnected, the copy must say so too - not stay ticked.
        SaveCloud();
        CloudMessage = "Google Drive disconnected.";
        RefreshGoogle();
    }


    /// <summary>
    /// Runs inside the gate. The schedule is written before the cloud settings, so an invalid cloud
    /// folder stops the save after the schedule is already stored.
    /// </summary>
    [RelayCommand]
    private Task SaveAutoBackupAsync() => RunExclusiveAsync(async () =>
    {
        try
        {
            if (!await SaveScheduleAsync()) return;
            if (!SaveCloud()) return;
            await LoadAutoBackupAsync();
            // Replaces the status text that LoadAutoBackupAsync has just set with a plain
            // confirmation.
            AutoStatus = AutoEnabled ? "Saved. Automatic backup is ON." : "Saved. Automatic backup is OFF.";
        }
        catch (Exception ex)
        {
            AutoStatus = "Could not save: " + ex.Message;
        }
    });

    /// <summary>
    /// Returns false and leaves the reason in AutoStatus when any field is invalid; no setting is
    /// written until every check has passed. Times are checked only in times mode, but hours and
    /// keep are always checked.
    /// </summary>
    private async Task<bool> SaveScheduleAsync()
    {
        // VALIDATE FIRST. A typo must never wipe out a working schedule.
        var parsedTimes = AutomaticBackupSchedule.ParseTimes(AutoTimes ?? "", out var bad);
        // Example: "13:00, 25:00" in times mode gives one good time and one bad one, so nothing is
        // saved and 25:00 is listed as invalid.
        if (AutoAtTimes && (parsedTimes.Count == 0 || bad.Count > 0))
        {
            AutoStatus = bad.Count > 0
                ? "These times are not valid: " + string.Join(", ", bad) + ". Use 24-hour times like 13:00, 22:00."
                : "Enter at least one time, like 13:00, 22:00.";
            return false;
        }
        if (!int.TryParse(AutoHours, out var hours) || hours is < 1 or > 24)
        {
            AutoStatus = "Every how many hours: enter a number from 1 to 24.";
            return false;
        }
        if (!int.TryParse(AutoKeep, out var keep) || keep is < 1 or > 365)
        {
            AutoStatus = "Backups to keep: enter a number from 1 to 365.";
            return false;
        }

        await _settingsApi.SetValueAsync("Backup.Auto.Enabled", AutoEnabled ? "true" : "false");
        await _settingsApi.SetValueAsync("Backup.Auto.Mode", AutoAtTimes ? "Times" : "Hours");
        // Stored with invariant culture and no spaces, for example "13:00,22:00", whatever the
        // user typed.
        await _settingsApi.SetValueAsync("Backup.Auto.Times",
            string.Join(",", parsedTimes.Select(t => t.ToString(@"hh\:mm", CultureInfo.InvariantCulture))));
        await _settingsApi.SetValueAsync("Backup.Auto.EveryHours", hours.ToString(CultureInfo.InvariantCulture));
        await _settingsApi.SetValueAsync("Backup.Auto.OnClose", AutoOnClose ? "true" : "false");
        await _settingsApi.SetValueAsync("Backup.Auto.Keep", keep.ToString(CultureInfo.InvariantCulture));
        // The backup folder is remembered on this computer, not in the shared settings.
        _localSettings.SaveLastFolder(BackupFolder);
        return true;
    }

    [RelayCommand]
    private async Task RunAutoBackupNowAsync()
    {
        // Stops a second click while a run is in progress; AutoRunning is cleared only in finally.
        if (AutoRunning) return;
        AutoRunning = true;
        AutoStatus = "Backing up...";
        try
        {
            await RunExclusiveAsync(async () =>
            {
                // Settings are saved first so the run uses what is on screen. A validation failure
                // throws OperationCanceledException, which the empty catch below swallows, so the
                // message from SaveScheduleAsync or SaveCloud stays in AutoStatus.
                if (!await SaveScheduleAsync() || !SaveCloud())
                    throw new OperationCanceledException();
            });

            // The runner gets the app's scope factory and runs on a thread pool thread, between
            // the two gated steps rather than inside the gate.
            var scopes = App.Services.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>();
            var outcome = await Task.Run(() => RetailPOS.Infrastructure.Services.AutomaticBackupRunner.RunNowAsync(
                scopes, DateTime.UtcNow, CancellationToken.None));

            // The list and the automatic backup fields are reloaded so the new file and the new
            // last-success time show up.
            await RunExclusiveAsync(async () =>
            {
                await LoadCoreAsync();
                await LoadAutoBackupAsync();
            });

            // For this outcome the reloaded status text is kept and prefixed with a confirmation.
            if (outcome == RetailPOS.Infrastructure.Services.AutomaticBackupOutcome.Overdue)
                AutoStatus = "Backup made. " + AutoStatus;
            // Shows the cloud copy result that the run recorded in the cloud settings.
            CloudMessage = CloudBackupSettings.Load().LastResult;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AutoStatus = "Backup failed: " + ex.Message; }
        finally { AutoRunning = false; }
    }

    [RelayCommand]
    private async Task UploadLatestToCloudAsync()
    {
        // Picks the newest file by CreatedAt, skipping PreRestore_ safety copies.
        var latest = Backups
            .Where(b => !b.FileName.StartsWith("PreRestore_", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(b => b.CreatedAt).FirstOrDefault();
        if (latest is null)
        {
            CloudMessage = "There is no backup yet. Press Backup Now first.";
            return;
        }
        // The on-screen cloud choices are saved and reloaded first, so the copy uses exactly what
        // was stored.
        if (!SaveCloud()) return;

        var settings = CloudBackupSettings.Load();
        if (settings.CloudFolder is null && !GoogleDriveUploader.IsConnected)
        {
            CloudMessage = "Tick a Google Drive / OneDrive folder, or connect a Google account, first.";
            return;
        }
        CloudMessage = "Uploading...";
        // Uses the keep count from the form, or 14 if it is not a positive number. Unlike
        // SaveScheduleAsync, this does not apply the upper limit.
        var keep = int.TryParse(AutoKeep, out var k) && k > 0 ? k : 14;
        var lines = await CloudBackupCopier.CopyToCloudAsync(latest.FullPath, keep,
            settings with { UploadToGoogleDrive = GoogleDriveUploader.IsConnected });
        // The copier returns one line per result, shown together as a multi-line message.
        CloudMessage = string.Join("\n", lines);
    }

    [RelayCommand]
    private void BrowseCloudFolder()
    {
        // Starts in the current folder only if it exists. A picked folder also ticks the copy
        // option, but nothing is stored until a save.
        var dialog = new OpenFolderDialog { Title = "Google Drive or OneDrive folder", InitialDirectory = Directory.Exists(CloudFolder) ? CloudFolder : null };
        if (dialog.ShowDialog() == true)
        {
            CloudFolder = dialog.FolderName;
            CopyToCloudFolder = true;
        }
    }

    /// <summary>
    /// Resolves the backup folder from the last one used on this computer, else the API default.
    /// The first load is started without awaiting it. Because it goes through the gate, any command
    /// issued right away waits for it to finish.
    /// </summary>
    public BackupCenterViewModel(IBackupApiClient api, PermissionContext permissions,
        ILocalBackupSettingsService localSettings, ISystemSettingsApiClient settingsApi)
    {
        _api = api;
        _permissions = permissions;
        _localSettings = localSettings;
        _settingsApi = settingsApi;
        BackupFolder = localSettings.GetLastFolder() ?? api.GetDefaultBackupFolder();
        _ = RunExclusiveAsync(async () =>
        {
            await LoadCoreAsync();
            await LoadAutoBackupAsync();
        });
    }

    // Shared by every operation on this screen, so SQL Server never sees overlapping requests from
    // two controls on the same form. Without this, editing the schedule can still be saving settings
    // when Load has just begun asking the same database for backup history.
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    /// <summary>
    /// Release sits in finally, so a failing operation does not leave the gate held and block the
    /// screen. Operations must not call RunExclusiveAsync from inside another gated operation: the
    /// gate is not reentrant and would wait on itself.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Restore is allowed when the role has add rights on the RestoreDatabase module.
    /// </summary>
    public bool CanRestore => _permissions.CanAdd(PermissionModule.RestoreDatabase);

    public bool HasInspection => Inspection is not null;
    /// <summary>
    /// After a restore the panel stays open to show the result message, while the confirmation and
    /// details are hidden.
    /// </summary>
    public bool ShowRestorePanel => HasInspection || RestoreCompleted;
    public bool ShowConfirmation => Inspection is { IsRestorable: true } && !RestoreCompleted;
    public bool ShowInspectionDetails => HasInspection && !RestoreCompleted;

    /// <summary>
    /// Every condition must hold: permission, not busy, an inspection marked restorable, no
    /// finished restore, and the confirmation word typed.
    /// </summary>
    public bool CanRunRestore =>
        CanRestore && !IsBusy && Inspection is { IsRestorable: true } && !RestoreCompleted &&
        string.Equals(ConfirmText.Trim(), ConfirmationWord, StringComparison.OrdinalIgnoreCase);

    public string InspectionTitle => Inspection is null ? string.Empty : Path.GetFileName(Inspection.FilePath);
    /// <summary>
    /// Example: 5,242,880 bytes shows as "5.0 MB". The database part is left out when the backup
    /// names no source database.
    /// </summary>
    public string InspectionFacts => Inspection is null ? string.Empty :
        $"Engine: {Inspection.Engine}   |   Taken: {Inspection.CreatedAt?.ToString("d MMM yyyy HH:mm") ?? "unknown"}" +
        $"   |   Size: {Inspection.FileSizeBytes / 1024.0 / 1024.0:N1} MB" +
        (string.IsNullOrEmpty(Inspection.SourceDatabaseName) ? "" : $"   |   Database: {Inspection.SourceDatabaseName}");
    public string BackupContentText => DescribeContent(Inspection?.BackupContent, "Contents of this backup");
    public string CurrentContentText => DescribeContent(Inspection?.CurrentContent, "Live data right now (will be replaced)");
    public bool HasBackupContent => Inspection?.BackupContent is not null;
    public string ErrorsText => Inspection is null ? string.Empty : string.Join(Environment.NewLine, Inspection.Errors.Select(e => "✖ " + e));
    public string WarningsText => Inspection is null ? string.Empty : string.Join(Environment.NewLine, Inspection.Warnings.Select(w => "⚠ " + w));
    public bool HasErrors => Inspection?.Errors?.Count > 0;
    public bool HasWarnings => Inspection?.Warnings?.Count > 0;

    /// <summary>
    /// Returns an empty string for a missing summary, so the section simply shows nothing. Missing
    /// counts show "?" and a missing last sale shows "none".
    /// </summary>
    private static string DescribeContent(BackupContentSummaryDto? c, string heading)
    {
        if (c is null) return string.Empty;
        var text = new System.Text.StringBuilder(heading).AppendLine()
            .Append("Sales invoices: ").AppendLine(c.SalesInvoices?.ToString("N0") ?? "?")
            .Append("Last sale: ").AppendLine(c.LastSaleAt?.ToString("d MMM yyyy HH:mm") ?? "none")
            .Append("Products: ").AppendLine(c.Products?.ToString("N0") ?? "?")
            .Append("Customers: ").AppendLine(c.Customers?.ToString("N0") ?? "?")
            .Append("Open shifts: ").Append(c.OpenShifts?.ToString("N0") ?? "?");
        return text.ToString();
    }

    /// <summary>
    /// The generated properties raise change events only for themselves, so the computed properties
    /// that depend on them are announced here.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanRunRestore));
    partial void OnInspectionChanged(BackupInspectionDto? value) => RaiseRestorePanelChanged();
    partial void OnConfirmTextChanged(string value) => OnPropertyChanged(nameof(CanRunRestore));
    partial void OnRestoreCompletedChanged(bool value) => RaiseRestorePanelChanged();

    /// <summary>
    /// Must list every computed property that reads Inspection or RestoreCompleted; a property left
    /// out would keep showing stale values in the view.
    /// </summary>
    private void RaiseRestorePanelChanged()
    {
        OnPropertyChanged(nameof(HasInspection));
        OnPropertyChanged(nameof(ShowRestorePanel));
        OnPropertyChanged(nameof(ShowConfirmation));
        OnPropertyChanged(nameof(ShowInspectionDetails));
        OnPropertyChanged(nameof(CanRunRestore));
        OnPropertyChanged(nameof(InspectionTitle));
        OnPropertyChanged(nameof(InspectionFacts));
        OnPropertyChanged(nameof(BackupContentText));
        OnPropertyChanged(nameof(CurrentContentText));
        OnPropertyChanged(nameof(HasBackupContent));
        OnPropertyChanged(nameof(ErrorsText));
        OnPropertyChanged(nameof(WarningsText));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasWarnings));
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        try
        {
            // Cleared only after the list call succeeds, so a failed load keeps the previous list
            // on screen.
            var list = await _api.ListBackupsAsync(BackupFolder);
            Backups.Clear();
            foreach (var backup in list) Backups.Add(backup);

            // PreRestore_ and PreMigrate_ safety copies are left out, so they never count as the
            // last real backup.
            var regular = Backups
                .Where(b => !b.FileName.StartsWith("PreRestore_", StringComparison.OrdinalIgnoreCase)
                            && !b.FileName.StartsWith("PreMigrate_", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The one failure that destroys a small firm's business: the scheduled backup quietly
            // fails (the database is down during closing, the disk is full, a permissions change)
            // and nobody notices until they need the backup. So the automatic backup's problem is
            // shown here too.
            string? autoProblem = null;
            try
            {
                // A failure reading the status is ignored and leaves autoProblem null, so the list
                // and the age warning still show.
                var status = await AutomaticBackupStatus.ReadAsync(key => _settingsApi.GetValueAsync(key));
                autoProblem = status.Describe(DateTime.UtcNow);
            }
            catch { }

            if (regular.Count == 0)
                LastBackupWarning = "No backup has ever been taken. Click \"Backup Now\" before you start relying on this system for real business data.";
            else
            {
                var last = regular.Max(b => b.CreatedAt);
                var age = DateTime.Now - last;
                // Example: a last backup 3.6 days ago gives "3 day(s) ago", and one 8.2 days ago
                // gives the overdue text with 8. An age of one day or less uses the third form.
                LastBackupWarning = age.TotalDays > 7
                    ? $"Last backup was {(int)age.TotalDays} days ago ({last:d MMM yyyy}) - this is overdue."
                    : age.TotalDays > 1
                        ? $"Last backup: {(int)age.TotalDays} day(s) ago ({last:d MMM yyyy})."
                        : $"Last backup: {last:d MMM yyyy HH:mm} (today).";
            }
            // The automatic backup problem is put in front of the age text, so both show in one
            // warning.
            if (autoProblem is not null)
                LastBackupWarning = autoProblem + " " + LastBackupWarning;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load backup list: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder for backups", Multiselect = false };
        if (Directory.Exists(BackupFolder)) dialog.InitialDirectory = BackupFolder;
        // Cancelling or an empty choice changes nothing. A picked folder is remembered at once and
        // the list is reloaded from it.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

        BackupFolder = dialog.FolderName;
        _localSettings.SaveLastFolder(BackupFolder);
        StatusMessage = "Backup folder set to " + BackupFolder;
        await RunExclusiveAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        // Returns at once while a backup, inspection or restore is running, because they share
        // IsBusy.
        if (IsBusy) return;
        if (!_permissions.CanAdd(PermissionModule.Backup))
        {
            StatusMessage = "You don't have permission to run backups.";
            return;
        }
        IsBusy = true;
        StatusMessage = "Backing up... this can take a moment for a large database.";
        try { await RunExclusiveAsync(BackupNowCoreAsync); }
        finally { IsBusy = false; }
    }

    private async Task BackupNowCoreAsync()
    {
        try
        {
            // The folder is remembered only after a successful backup, and the list is reloaded in
            // the same gated call.
            var result = await _api.BackupNowAsync(BackupFolder);
            _localSettings.SaveLastFolder(BackupFolder);
            StatusMessage = $"Backup complete: {result.FilePath} ({result.FileSizeBytes / 1024.0 / 1024.0:N1} MB).";
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Backup failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RestoreSelectedAsync()
    {
        if (SelectedBackup is null)
        {
            StatusMessage = "Select a backup in the list first, or use \"Restore from a file...\".";
            return;
        }
        await InspectAsync(SelectedBackup.FullPath);
    }

    [RelayCommand]
    private async Task RestoreFromFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the backup file to restore",
            Filter = "Backup files (*.bak)|*.bak|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (Directory.Exists(BackupFolder)) dialog.InitialDirectory = BackupFolder;
        if (dialog.ShowDialog() != true) return;
        await InspectAsync(dialog.FileName);
    }

    /// <summary>
    /// Checks the file through the API and stores the result; no data is changed here. The
    /// confirmation text and finished state are cleared first, so a word typed for an earlier file
    /// does not carry over.
    /// </summary>
    private async Task InspectAsync(string path)
    {
        if (IsBusy) return;
        if (!CanRestore)
        {
            StatusMessage = "You don't have permission to restore backups. Ask an administrator to grant \"Restore Database\" in Roles & Permissions.";
            return;
        }
        IsBusy = true;
        RestoreCompleted = false;
        ConfirmText = string.Empty;
        StatusMessage = "Checking the backup file...";
        try
        {
            var result = default(BackupInspectionDto);
            // The result is captured in a local so it can be used after the gate is released.
            await RunExclusiveAsync(async () => { result = await _api.InspectBackupAsync(path); });
            Inspection = result;
            StatusMessage = result is { IsRestorable: true }
                ? "Backup checked. Review the details below before restoring."
                : "This backup cannot be restored - see the problems listed below.";
        }
        catch (Exception ex)
        {
            // Clearing the inspection on failure hides the restore panel, so no earlier inspection
            // stays ready to restore.
            Inspection = null;
            StatusMessage = "Could not check the backup: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void CancelRestore()
    {
        Inspection = null;
        ConfirmText = string.Empty;
        RestoreCompleted = false;
        RestoreResultMessage = null;
    }

    [RelayCommand]
    private async Task RestoreNowAsync()
    {
        // CanRunRestore is checked again, because the command can run even if the view does not
        // disable the button. Permission is then checked directly as well.
        if (!CanRunRestore || Inspection is null) return;
        if (!_permissions.CanAdd(PermissionModule.RestoreDatabase))
        {
            StatusMessage = "You don't have permission to restore backups.";
            return;
        }
        // The path is taken from the inspected file, so the file restored is the one whose details
        // the user reviewed.
        var path = Inspection.FilePath;
        IsBusy = true;
        StatusMessage = "Restoring... do not close the program. A safety copy of the current data is taken first.";
        try
        {
            var result = default(RestoreResultDto);
            // The current backup folder is passed along with the file to restore.
            await RunExclusiveAsync(async () => { result = await _api.RestoreAsync(path, BackupFolder); });
            _localSettings.SaveLastFolder(BackupFolder);
            // Assumes the API returned a result; a null here throws and is reported by the catch.
            RestoreResultMessage = result!.Message;
            // Setting this hides the confirmation and details and disables CanRunRestore, so the
            // same restore cannot be started twice.
            RestoreCompleted = true;
            StatusMessage = "Restore complete. Restart the program now so it starts on the restored data.";
            // The list is reloaded after the restore so it shows what is now in the backup folder.
            await RunExclusiveAsync(LoadCoreAsync);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void RestartApp()
    {
        // With no process path, the app only shuts down and is not restarted.
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            // Give this process a moment to exit before the new one starts reading the database.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 3 >nul & start \"\" \"{exe}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        // Shuts down the current instance; the restart, if started above, runs detached through
        // cmd after the short ping delay.
        System.Windows.Application.Current.Shutdown();
    }
}
