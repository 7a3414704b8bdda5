using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Keeps this machine's <see cref="TrialState"/> the way <see cref="LicenseEnforcementStore"/> keeps
/// the enforcement record: one encrypted envelope (DPAPI, machine scope) in a file under
/// ProgramData and in a value under HKLM and HKCU, so wiping one copy loses nothing. A read
/// merges every copy that decodes (<see cref="TrialPolicy.Merge"/>: the earliest start, the
/// highest clock, the most usage, activation if any copy saw it). Only a machine with no copy
/// anywhere reads as fresh, which is when a trial may begin; copies that exist but none of which
/// can be read count as a trial that has ended.
/// </summary>
public class TrialStore
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuadeLia", "trial.dat");

    /// <summary>The registry value beside the enforcement record's "State".</summary>
    private const string RegistryValueName = "Trial";

    private readonly string _path;

    public TrialStore() : this(DefaultPath) { }

    public TrialStore(string path) => _path = path;

    public TrialState Load(DateTime nowUtc)
    {
        var copies = new[] { ReadFromDisk(), ReadFromRegistry(Registry.LocalMachine), ReadFromRegistry(Registry.CurrentUser) };
        var readable = copies.Where(c => c.State is not null).Select(c => c.State!).ToList();
        if (readable.Count > 0)
            return readable.Aggregate(TrialPolicy.Merge);

        // No record anywhere: a machine that has never run the trial.
        if (!copies.Any(c => c.Exists))
            return TrialState.Fresh(nowUtc);

        // A record is there but cannot be read (damaged, or from another machine): it may hold a
        // trial already used, so it reads as one that has run its days, never as a fresh one.
        return TrialState.Fresh(nowUtc) with { StartedUtc = nowUtc.AddDays(-TrialPolicy.DefaultDays) };
    }

    public void Save(TrialState state)
    {
        // Encrypted once, then the same envelope goes to every copy.
        byte[] envelope;
        try
        {
            envelope = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state)), null, DataProtectionScope.LocalMachine);
        }
        catch
        {
            return; // Cannot encrypt on this machine; the state stays in memory and the next save tries again.
        }

        // Each copy is written on its own, so one that cannot be written (HKLM needs
        // administrator rights) does not stop the others.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written to a temporary file first so a crash never leaves half a record.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, envelope);
            File.Move(temp, _path, overwrite: true);
        }
        catch
        {
        }

        LicenseEnforcementStore.WriteToRegistry(Registry.LocalMachine, envelope, RegistryValueName);
        LicenseEnforcementStore.WriteToRegistry(Registry.CurrentUser, envelope, RegistryValueName);
    }

    /// <summary>Exists is false only when there is no copy; State is null when it cannot be read.</summary>
    private (bool Exists, TrialState? State) ReadFromDisk()
    {
        if (!File.Exists(_path)) return (false, null);
        try
        {
            return (true, Decode(File.ReadAllBytes(_path)));
        }
        catch
        {
            return (true, null);
        }
    }

    private static (bool Exists, TrialState? State) ReadFromRegistry(RegistryKey hive)
    {
        string? value;
        try
        {
            using var key = hive.OpenSubKey(LicenseEnforcementStore.RegistrySubKey);
            value = key?.GetValue(RegistryValueName) as string;
        }
        catch
        {
            return (false, null);
        }
        if (value is null) return (false, null);
        try
        {
            return (true, Decode(Convert.FromBase64String(value)));
        }
        catch
        {
            return (true, null);
        }
    }

    /// <summary>Throws on a damaged envelope; the readers above count that copy as unreadable.</summary>
    private static TrialState? Decode(byte[] envelope)
    {
        var json = Encoding.UTF8.GetString(
            ProtectedData.Unprotect(envelope, null, DataProtectionScope.LocalMachine));
        return JsonSerializer.Deserialize<TrialState>(json);
    }
}
