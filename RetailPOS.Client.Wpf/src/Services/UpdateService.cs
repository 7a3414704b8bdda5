using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Updates offered by the licence check-in: the package named in the reply is downloaded,
/// checked against its SHA-256 and unpacked into a staging folder, and <see cref="ReadyVersion"/>
/// tells the shell an update can be installed. The staging folder holds the package alone: its
/// ".staged" marker lies beside it, since the updater installs every file in the folder. On the
/// user's word the updater (RetailPOS.Updater) is started with
/// <c>--staging --install --wait-pid --relaunch</c> and applies it once this process has exited.
/// The updated
/// version confirms it started by writing <see cref="HealthyMarkerName"/> into the install folder;
/// without it the updater puts the previous version back.
/// </summary>
public partial class UpdateService : ObservableObject
{
    public const string HealthyMarkerName = "update-healthy.marker";
    private const string JournalName = "update-journal.json";
    private const string UpdaterName = "RetailPOS.Updater";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly SemaphoreSlim _busy = new(1, 1);

    /// <summary>The version staged and ready to install; null until one is.</summary>
    [ObservableProperty]
    private string? readyVersion;

    private static string InstallFolder => AppContext.BaseDirectory;

    private static string UpdatesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia", "updates");

    /// <summary>
    /// Called once startup has reached the login window. While an update is waiting for its
    /// confirmation (the updater's journal is in the install folder) this writes the marker
    /// the updater is watching for.
    /// </summary>
    public static void ConfirmHealthyStart()
    {
        try
        {
            if (File.Exists(Path.Combine(InstallFolder, JournalName)))
                File.WriteAllText(Path.Combine(InstallFolder, HealthyMarkerName), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            CrashLog.Error("Update health marker", ex);
        }
    }

    /// <summary>
    /// Stages the update a check-in reply offers, when it names a newer version with a package
    /// and its hash, and makes it the <see cref="ReadyVersion"/>. Failures are logged and leave
    /// things as they were; the next check-in tries again.
    /// </summary>
    public async Task TryStageUpdateAsync(CheckInResponsePayload response)
    {
        if (string.IsNullOrWhiteSpace(response.TargetVersion) || string.IsNullOrWhiteSpace(response.UpdateUrl)
            || string.IsNullOrWhiteSpace(response.UpdateSha256)) return;
        if (!Version.TryParse(response.TargetVersion, out var target)
            || !Version.TryParse(LicenseEnforcementService.CurrentVersion, out var current)
            || target <= current) return;

        if (!await _busy.WaitAsync(0)) return;
        try
        {
            var staging = Path.Combine(UpdatesRoot, target.ToString());
            if (!IsStaged(staging))
            {
                var package = staging + ".zip";
                Directory.CreateDirectory(UpdatesRoot);
                await using (var download = await Http.GetStreamAsync(response.UpdateUrl))
                await using (var file = File.Create(package))
                    await download.CopyToAsync(file);

                string hash;
                await using (var file = File.OpenRead(package))
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
                if (!string.Equals(hash, response.UpdateSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(package);
                    throw new InvalidDataException($"The update package for {target} does not match its published hash.");
                }

                // A marker left from an earlier staging of this version goes first, so a folder
                // that is only partly unpacked never reads as staged.
                File.Delete(StagedMarker(staging));
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
                ZipFile.ExtractToDirectory(package, staging);
                File.Delete(package);
                File.WriteAllText(StagedMarker(staging), target.ToString());
            }

            var version = target.ToString();
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) ReadyVersion = version;
            else dispatcher.Invoke(() => ReadyVersion = version);
        }
        catch (Exception ex)
        {
            CrashLog.Error("Update staging", ex);
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>The marker that says a staging folder is complete: "updates/2.1.0.staged" for "updates/2.1.0".</summary>
    private static string StagedMarker(string staging) => staging + ".staged";

    /// <summary>
    /// A version is staged when its folder was unpacked in full (the marker) and is still there;
    /// the updater deletes the folder once it has applied it.
    /// </summary>
    private static bool IsStaged(string staging) => File.Exists(StagedMarker(staging)) && Directory.Exists(staging);

    /// <summary>
    /// Starts the updater for the staged <paramref name="version"/> from a copy outside the
    /// install folder (the update may replace the updater itself), telling it to wait for this
    /// process to exit before copying. The caller then closes the app. False when nothing is
    /// staged for that version or the updater could not be started.
    /// </summary>
    public bool LaunchUpdaterAndExit(string version)
    {
        var staging = Path.Combine(UpdatesRoot, version);
        if (!IsStaged(staging)) return false;
        try
        {
            var runner = Path.Combine(Path.GetTempPath(), "QuadeLia-updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runner);
            foreach (var file in Directory.GetFiles(InstallFolder, UpdaterName + ".*"))
                File.Copy(file, Path.Combine(runner, Path.GetFileName(file)), overwrite: true);

            var exe = Path.Combine(runner, UpdaterName + ".exe");
            var start = new ProcessStartInfo(File.Exists(exe) ? exe : "dotnet") { UseShellExecute = false };
            if (!File.Exists(exe)) start.ArgumentList.Add(Path.Combine(runner, UpdaterName + ".dll"));
            start.ArgumentList.Add("--staging");
            start.ArgumentList.Add(staging);
            start.ArgumentList.Add("--install");
            start.ArgumentList.Add(InstallFolder.TrimEnd(Path.DirectorySeparatorChar));
            start.ArgumentList.Add("--wait-pid");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add("--relaunch");
            start.ArgumentList.Add(Environment.ProcessPath ?? Path.Combine(InstallFolder, "RetailPOS.Client.Wpf.exe"));
            return Process.Start(start) is not null;
        }
        catch (Exception ex)
        {
            CrashLog.Error("Updater start", ex);
            return false;
        }
    }
}
