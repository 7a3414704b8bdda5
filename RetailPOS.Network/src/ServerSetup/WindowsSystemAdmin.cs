/*
 * Implements the system-admin operations on the real machine: it reads and writes the 64-bit HKLM
 * registry view and runs external tools, returning their exit code and combined output. Off
 * Windows, elevation is false, reads return null or an empty array, and writes throw. Registry
 * writes only set values under existing keys and never create keys.
 */
namespace RetailPOS.Network.ServerSetup;

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

/// <summary>Talks to the real machine: the registry and external tools such as sc, net and netsh.</summary>
public sealed class WindowsSystemAdmin : ISystemAdmin
{
    /// <summary>
    /// Elevated means the current Windows identity is in the built-in Administrators role.
    /// </summary>
    public bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public object? ReadRegistry(string subKey, string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view is opened explicitly so a 32-bit process still reads the SQL Server keys
        // in the 64-bit registry.
        using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var sk = k.OpenSubKey(subKey);
        // Null when either the key or the value is missing; callers treat both the same.
        return sk?.GetValue(name);
    }

    public string[] ReadRegistryValueNames(string subKey)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var sk = k.OpenSubKey(subKey);
        // A missing key gives an empty array, which the caller reads as "SQL Server is not
        // installed".
        return sk?.GetValueNames() ?? Array.Empty<string>();
    }

    public void WriteRegistryString(string subKey, string name, string value) =>
        Write(subKey, name, value, RegistryValueKind.String);

    public void WriteRegistryDword(string subKey, string name, int value) =>
        Write(subKey, name, value, RegistryValueKind.DWord);

    [SupportedOSPlatform("windows")]
    private static void Write(string subKey, string name, object value, RegistryValueKind kind)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Server preparation only runs on Windows.");
        // Writes use the same 64-bit HKLM view as reads, so a value that was read is the one that
        // gets changed.
        using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // We never create keys: SuperSocketNetLib has to exist from the SQL Server install.
        using var sk = k.OpenSubKey(subKey, writable: true)
            ?? throw new InvalidOperationException($"Registry key not found: {subKey}");
        // The value kind is passed explicitly, so TcpPort is stored as a string and flags as a
        // DWORD.
        sk.SetValue(name, value, kind);
    }

    public async Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {fileName}");
        // Both streams are read at the same time, before waiting for exit, so a full output pipe
        // cannot block the child process.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // stdout comes first, then stderr, in one string. Callers search this combined text and
        // show it as failure detail.
        return new ProcessResult(p.ExitCode, (await stdout) + (await stderr));
    }
}
