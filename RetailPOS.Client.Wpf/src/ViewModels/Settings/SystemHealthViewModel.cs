using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// One line of the health check: a coloured tick, a name, and an exact
/// fix when something is wrong.
/// </summary>
public sealed record HealthLineViewModel(string Area, HealthLevel Level, string Detail)
{
    /// <summary>
    /// Any level other than Ok or Warning shows the cross, Problem included.
    /// </summary>
    public string Mark => Level switch { HealthLevel.Ok => "✓", HealthLevel.Warning => "!", _ => "✗" };
    public bool IsOk => Level == HealthLevel.Ok;
    public bool IsWarning => Level == HealthLevel.Warning;
    public bool IsProblem => Level == HealthLevel.Problem;
}

public partial class SystemHealthViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopes;
    private HealthReportDto? _report;

    public ObservableCollection<HealthLineViewModel> Lines { get; } = new();

    [ObservableProperty] private string? summary;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public SystemHealthViewModel(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        // Fire and forget: the page opens at once and the whole check runs
        // behind a busy indicator.
        _ = RunAsync();
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        IsBusy = true;
        try
        {
            // A fresh scope per run, so scoped services used by one check are disposed when it
            // ends and never shared with the next.
            using var scope = _scopes.CreateScope();
            var service = scope.ServiceProvider.GetService<IHealthCheckService>();
            // With no service registered, the earlier lines and report are left as they were and
            // only the summary changes.
            if (service is null)
            {
                Summary = "The health check runs on the PC that holds the database.";
                return;
            }

            _report = await service.RunAsync();

            // Lines are cleared only once a report has arrived, so a run that throws keeps the
            // previous lines on screen.
            Lines.Clear();
            foreach (var item in _report.Items)
                Lines.Add(new HealthLineViewModel(item.Area, item.Level, item.Detail));

            // One line about this copy of the program itself, so support
            // can see the exact build from a screenshot.
            var problems = _report.Items.Count(i => i.Level == HealthLevel.Problem);
            // Counted from the report alone; the Program line added below is always Ok and never
            // changes the summary.
            var warnings = _report.Items.Count(i => i.Level == HealthLevel.Warning);
            Lines.Add(new HealthLineViewModel("Program", HealthLevel.Ok,
                $"QuadeLia {LicenseEnforcementService.CurrentVersion}, " +
                $"build {LicenseEnforcementService.BuildCommit}, files {BuildIntegrity.Digest}, " +
                $"on {Environment.MachineName}."));

            // For example, 2 problems and 0 warnings gives "2 problem(s) and 0 warning(s) - fix
            // the red lines first."
            Summary = problems > 0
                ? $"{problems} problem(s) and {warnings} warning(s) - fix the red lines first."
                : warnings > 0
                    ? $"Working, with {warnings} warning(s)."
                    : "Everything looks healthy.";
        }
        catch (Exception ex)
        {
            Summary = "The health check could not run: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveSupportFileAsync()
    {
        try
        {
            // If the check still produces no report, the file is written anyway, without the
            // database section.
            if (_report is null)
                await RunAsync();

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var path = Path.Combine(desktop,
                $"QuadeLia-support-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip");

            // Zipping runs off the UI thread; StatusMessage is set after the await.
            await Task.Run(() => WriteSupportFile(path, _report));

            StatusMessage = $"Saved on the Desktop: {Path.GetFileName(path)}. Send it to QuadeLia support (0500000000).";
            // Opening Explorer is best effort; a failure must not replace the "Saved" message.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the support file: " + ex.Message;
        }
    }

    /// <summary>
    /// Everything a support visit needs without remote access: the health
    /// check, this PC's log files, and the settings files without any
    /// passwords in them. Nothing in the file is ever sent anywhere; the
    /// cashier sends it to QuadeLia after looking at it.
    /// </summary>
    public static void WriteSupportFile(string path, HealthReportDto? report)
    {
        // Create mode allows one open entry stream at a time, so each entry below is closed before
        // the next is created.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);

        var sb = new StringBuilder();
        sb.AppendLine($"QuadeLia support file - {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Version: {LicenseEnforcementService.CurrentVersion} (build {LicenseEnforcementService.BuildCommit}, files {BuildIntegrity.Digest})");
        sb.AppendLine($"PC: {Environment.MachineName}, {Environment.OSVersion.VersionString}, time zone {TimeZoneInfo.Local.Id}");
        if (report is not null)
        {
            sb.AppendLine($"Database: {report.DatabaseKind} {report.ServerVersion} (level {report.CompatibilityLevel}); {report.Products:N0} products, {report.SalesInvoices:N0} sales invoices");
            sb.AppendLine();
            foreach (var item in report.Items)
                sb.AppendLine($"[{item.Level}] {item.Area}: {item.Detail}");
        }
        using (var health = new StreamWriter(zip.CreateEntry("health.txt").Open()))
            health.Write(sb.ToString());

        // Every log file on this PC.
        if (Directory.Exists(RetailPOS.Infrastructure.Diagnostics.LocalLog.LogDirectory))
        {
            foreach (var log in Directory.GetFiles(RetailPOS.Infrastructure.Diagnostics.LocalLog.LogDirectory, "*.log"))
                AddShared(zip, log, "logs/" + Path.GetFileName(log));
        }

        // The saved settings files; database usernames are kept, passwords never.
        var roamingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuadeLia");
        // Connection settings are read per user, backup and printer settings machine-wide.
        var machineDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia");
        var connectionFile = Path.Combine(roamingDir, "db-connection.json");
        if (File.Exists(connectionFile))
        {
            try
            {
                // A file that does not parse, or is not a JSON object, throws here and is left out
                // while the rest of the zip is still made.
                var json = JsonNode.Parse(File.ReadAllText(connectionFile))!.AsObject();
                // Top-level keys containing "Password" in any case, such as "DbPassword", are
                // dropped. The keys are copied to a list first because removing from the object
                // while enumerating it would throw.
                foreach (var key in json.Select(k => k.Key).Where(k => k.Contains("Password", StringComparison.OrdinalIgnoreCase)).ToList())
                    json.Remove(key);
                using var entry = new StreamWriter(zip.CreateEntry("settings/db-connection.json").Open());
                entry.Write(json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
        foreach (var file in new[] { "backup-settings.json", "printer-settings.json" })
        {
            if (File.Exists(Path.Combine(machineDir, file)))
                AddShared(zip, Path.Combine(machineDir, file), "settings/" + file);
        }
    }

    // Reads a file another program may have open and adds it to the zip.
    // Failures are swallowed on purpose: a missing log should not stop the
    // file from being made.
    private static void AddShared(ZipArchive zip, string file, string entryName)
    {
        try
        {
            // ReadWrite sharing lets it open log files the running program still has open for
            // writing.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var entry = zip.CreateEntry(entryName).Open();
            source.CopyTo(entry);
        }
        catch { }
    }
}
