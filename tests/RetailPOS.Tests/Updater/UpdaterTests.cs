/*
 * Runs the updater as a separate dotnet process against a throwaway install folder. The
 * constructor seeds the install with version 1.0 files. Stage writes a package into the staging
 * folder with a manifest of SHA-256 hashes and an optional deleted-files list. Apply launches the
 * updater with the staging folder, the install folder and app.sh as the program to relaunch, and
 * returns the exit code and standard output. The tests then read the install folder to see which
 * files won, and AssertNoLeftovers confirms the journal and backup folder are gone; recovery is
 * tested by hand-writing a journal and backup that mimic an update cut short.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailPOS.Tests.Updater;

/// <summary>Runs the real updater program on packages staged in a temp folder.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, so tests share no install or staging folders;
    /// Dispose removes the whole tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-").FullName;
    private string Install => Path.Combine(_root, "install");
    private string Staging => Path.Combine(_root, "staging");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Install);
        Directory.CreateDirectory(Staging);
        // The seeded app is version 1.0 and healthy, and obsolete.txt exists so a delta's deleted
        // list has something to remove.
        Write(Install, "app.sh", App("1.0", healthy: true));
        Write(Install, "data.txt", "old data");
        Write(Install, "obsolete.txt", "obsolete");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The program the updater relaunches: it logs its version and, when healthy, writes the marker.</summary>
    private static string App(string version, bool healthy) =>
        $"#!/bin/sh\necho {version} >> started.log\n" + (healthy ? "touch update-healthy.marker\n" : "exit 1\n");

    private static void Write(string dir, string name, string text)
    {
        // The parent folder is created first so nested names such as lib/extra.dll can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
        File.WriteAllText(Path.Combine(dir, name), text);
        // 0b111_101_101 is mode 755 (owner read, write and execute; group and others read and
        // execute), so the script can be run when relaunched.
        if (name.EndsWith(".sh"))
            File.SetUnixFileMode(Path.Combine(dir, name), (UnixFileMode)0b111_101_101);
    }

    private void Stage(string kind, Dictionary<string, string> files, string[]? deleted = null, string? corrupt = null)
    {
        foreach (var (name, text) in files) Write(Staging, name, text);
        if (deleted is not null) File.WriteAllLines(Path.Combine(Staging, "_deleted-files.txt"), deleted);
        // Hashes are taken after the files are written and before any corruption, so a corrupted
        // file no longer matches its recorded hash; _deleted-files.txt is never listed in Files.
        var hashes = files.Keys.ToDictionary(f => f, f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Staging, f)))));
        if (corrupt is not null) File.AppendAllText(Path.Combine(Staging, corrupt), "tampered");
        // BaseVersion 1.0 matches the seeded install, and Kind is the full or delta string passed
        // in by each test.
        File.WriteAllText(Path.Combine(Staging, "_manifest.json"),
            JsonSerializer.Serialize(new { Product = "RetailPOS", Version = "2.0", BaseVersion = "1.0", Kind = kind, Files = hashes }));
    }

    private (int Code, string Output) Run(params string[] args)
    {
        // Output is read to the end before WaitForExit, so the child cannot block on a full output
        // pipe.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        // The updater dll is expected beside the test assembly, in AppContext.BaseDirectory.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RetailPOS.Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    private (int Code, string Output) Apply() =>
        Run("--staging", Staging, "--install", Install, "--wait-pid", "0", "--relaunch", Path.Combine(Install, "app.sh"));

    private string Read(string name) => File.ReadAllText(Path.Combine(Install, name));

    private void AssertNoLeftovers()
    {
        Assert.False(File.Exists(Path.Combine(Install, "update-journal.json")));
        Assert.False(Directory.Exists(Path.Combine(Install, ".update-backup")));
    }

    [Fact]
    public void FullPackageIsAppliedAndConfirmedByAHealthyStart()
    {
        Stage("full", new() { ["app.sh"] = App("2.0", healthy: true), ["data.txt"] = "new data", ["lib/extra.dll"] = "x" });

        var (code, output) = Apply();

        // Passing the output as the message puts the updater's log into any failure report.
        Assert.True(code == 0, output);
        Assert.Equal("new data", Read("data.txt"));
        Assert.Equal("x", Read("lib/extra.dll"));
        Assert.Contains("2.0", Read("started.log"));
        // A successful apply also removes the staging folder.
        Assert.False(Directory.Exists(Staging));
        AssertNoLeftovers();
    }

    [Fact]
    public void DeltaWhoseNewVersionNeverReportsHealthyIsRolledBack()
    {
        Stage("delta", new() { ["app.sh"] = App("2.0", healthy: false), ["added.txt"] = "added" }, deleted: ["obsolete.txt"]);

        var (code, output) = Apply();

        // The 2.0 script exits 1 without creating the marker, so the updater exits 3 after
        // restoring app.sh and obsolete.txt and removing added.txt.
        Assert.True(code == 3, output);
        Assert.Equal(App("1.0", healthy: true), Read("app.sh"));
        Assert.Equal("obsolete", Read("obsolete.txt"));
        Assert.False(File.Exists(Path.Combine(Install, "added.txt")));
        AssertNoLeftovers();
    }

    [Fact]
    public void DamagedPackageIsRefusedBeforeAnythingIsTouched()
    {
        // data.txt is hashed first and then appended to, so its hash fails; exit 1, the old data
        // and the absent journal show nothing was applied.
        Stage("full", new() { ["data.txt"] = "new data" }, corrupt: "data.txt");

        var (code, output) = Apply();

        Assert.Equal(1, code);
        Assert.Contains("does not match its recorded checksum", output);
        Assert.Equal("old data", Read("data.txt"));
        Assert.False(File.Exists(Path.Combine(Install, "update-journal.json")));
    }

    [Fact]
    public void RecoverPutsBackAnUpdateThatWasInterrupted()
    {
        // With no journal present, recover only reports that there is nothing to undo.
        Assert.Contains("No interrupted update", Run("--recover", "--install", Install).Output);

        // An update that died mid-copy: backup and journal written, one file replaced, one created.
        var backup = Path.Combine(Install, ".update-backup");
        Directory.CreateDirectory(backup);
        File.Copy(Path.Combine(Install, "data.txt"), Path.Combine(backup, "data.txt"));
        // Entries mark data.txt as having existed, so it comes back from the backup, and added.txt
        // as new, so it is deleted.
        File.WriteAllText(Path.Combine(Install, "update-journal.json"), JsonSerializer.Serialize(new
        {
            Version = "2.0", State = "Applying", BackupPath = backup, StartedUtc = DateTime.UtcNow,
            Entries = new object[] { new { Path = "data.txt", Existed = true }, new { Path = "added.txt", Existed = false } },
        }));
        Write(Install, "data.txt", "half-written");
        Write(Install, "added.txt", "added");

        var (code, output) = Run("--recover", "--install", Install);

        Assert.True(code == 0, output);
        Assert.Contains("previous version was put back", output);
        Assert.Equal("old data", Read("data.txt"));
        Assert.False(File.Exists(Path.Combine(Install, "added.txt")));
        AssertNoLeftovers();
    }
}
