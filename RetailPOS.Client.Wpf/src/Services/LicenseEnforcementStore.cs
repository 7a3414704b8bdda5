using Microsoft.Win32;
using RetailPOS.Licensing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Persisted enforcement state for an activated installation.
/// All times are UTC. HighestSeenUtc is a best-effort monotonic timer:
/// the highest clock value this installation has ever observed, used to
/// detect (but not prevent) setting the PC clock back.
/// </summary>
public record LicenseEnforcementState(
    // UTC. Left null until known, rather than defaulted to "now".
    DateTime? LastSuccessfulCheckInUtc,
    EnforcementState LastKnownState,
    string? LastKnownMessage,
    DateTime HighestSeenUtc,
    DateTime? PaidUntilUtc,
    // Floor for the offline clock when server time is unavailable.
    DateTime? EnforcementAnchorUtc,
    // When the state last went bad.
    DateTime? LicenseProblemSinceUtc = null)
{
    /// <summary>Fresh state for an installation that has never checked in.</summary>
    public static LicenseEnforcementState Fresh(DateTime nowUtc) =>
        new(null, EnforcementState.Active, null, nowUtc, null, null);
}

/// <summary>
/// Persists <see cref="LicenseEnforcementState"/> in several places so one of them
/// can be wiped by a user without losing the state: an encrypted file under
/// ProgramData, and an encrypted value under HKLM and HKCU.
///
/// The registry copy survives an uninstaller that removes the ProgramData
/// folder, but HKLM usually needs administrator rights to write — so reads
/// combine whichever copies are present into the most protective state.
///
/// The stores are <b>additive</b>: nothing is deleted or migrated, and a
/// record this build cannot read is ignored but left in place.
/// </summary>
public class LicenseEnforcementStore
{
    private static readonly string StateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuadeLia", "enforcement.dat");

    /// <summary>
    /// Allowed drift before a clock counts as wound back. With a watermark of 12:00, a clock at
    /// 07:00 is tampered and a clock at 07:00 plus six hours is not.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(6);

    private const string RegistryValueName = "State";

    // TrialStore keeps the trial record under the same key, in a value of its own.
    internal static string RegistrySubKey => @"SOFTWARE\QuadeLia\Licensing";

    /// <summary>
    /// Loads the most protective state across all stores. When nothing is
    /// stored at all, it plants a recovered Warning state anchored
    /// to the recovered last check-in time, and reports it as recovered.
    /// </summary>
    public (LicenseEnforcementState State, bool ClockTampered, bool Recovered) Load(
        DateTime nowUtc, DateTime? licenseIssuedUtc = null)
    {
        // Each copy accepted on its own, NOT agreed between them, then merged
        // into the most protective single state.
        var copies = new[] { ReadFromDisk(), ReadFromRegistry(Registry.LocalMachine), ReadFromRegistry(Registry.CurrentUser) }
            .Where(c => c is not null).Select(c => c!).ToList();

        // Only reached when no store can be read at all. A copy that exists but cannot be decoded
        // counts as absent here.
        if (copies.Count == 0)
        {
            // No record. Conservative: recover to Warning, not Active.
            //
            // Anchor to the clock the licence is proven to have reached, NOT to
            // now. "Now" is a clock someone controls.
            var anchor = RetailPOS.Licensing.EnforcementPolicy.RecoveredLastCheckInUtc(licenseIssuedUtc, nowUtc);
            var recovered = new LicenseEnforcementState(
                anchor,
                EnforcementState.Warning,
                "This computer's licence verification record was missing. " +
                "Connect to the internet to re-verify the licence, otherwise new sales will be disabled.",
                nowUtc, null, anchor);
            // The recovered state is saved so that every later load finds a record and returns it
            // with Recovered set to false.
            Save(recovered);
            return (recovered, false, true);
        }
        var worst = copies.Aggregate(Worst);
        // This uses the merged watermark, the highest value across all copies, so rolling back a
        // single store still trips the check.
        var tampered = nowUtc < worst.HighestSeenUtc - ClockRollbackTolerance;
        return (worst, tampered, false);
    }

    /// <summary>
    /// Seeds a brand-new installation/activation so later clock rollbacks are
    /// measured against a baseline.
    /// </summary>
    public void SeedOnActivation(DateTime nowUtc)
    {
        // HKLM is not consulted here, so a leftover HKLM record alone does not stop a fresh seed
        // from being written.
        if (ReadFromDisk() is not null || ReadFromRegistry(Registry.CurrentUser) is not null)
            return;
        Save(LicenseEnforcementState.Fresh(nowUtc) with { EnforcementAnchorUtc = nowUtc });
    }

    /// <summary>
    /// True when any copy of the enforcement record exists — on disk or in the
    /// registry (the HKLM copy survives an uninstall + ProgramData wipe).
    ///
    /// The uninstaller uses this to decide whether to offer data preservation for
    /// a machine that HELD a licence but whose <c>license.dat</c> is already gone.
    /// </summary>
    public bool HasAnyStoredCopy() =>
        ReadFromDisk() is not null ||
        ReadFromRegistry(Registry.LocalMachine) is not null ||
        ReadFromRegistry(Registry.CurrentUser) is not null;

    /// <summary>
    /// The highest clock value any stored copy has ever recorded, without
    /// mutating anything. Used to raise "now" during license validation
    /// so an offline PC with a wound-back clock still expires a stored
    /// license.
    /// </summary>
    public DateTime? PeekHighestSeenUtc()
    {
        var highest = new[] { ReadFromDisk(), ReadFromRegistry(Registry.LocalMachine), ReadFromRegistry(Registry.CurrentUser) }
            .Where(c => c is not null)
            .Select(c => c!.HighestSeenUtc)
            .ToList();
        return highest.Count == 0 ? null : highest.Max();
    }

    private static LicenseEnforcementState Worst(LicenseEnforcementState a, LicenseEnforcementState b)
    {
        DateTime? Earliest(DateTime? x, DateTime? y) =>
            x is null ? y : (y is null ? x : (x < y ? x : y));
        // The more severe state wins, relying on EnforcementState being ordered from mild to
        // severe. The message is taken from the same copy so it matches the state. On a tie, a is
        // used.
        var detail = a.LastKnownState >= b.LastKnownState ? a : b;
        return new LicenseEnforcementState(
            Earliest(a.LastSuccessfulCheckInUtc, b.LastSuccessfulCheckInUtc),
            detail.LastKnownState,
            detail.LastKnownMessage,
            a.HighestSeenUtc > b.HighestSeenUtc ? a.HighestSeenUtc : b.HighestSeenUtc,
            Earliest(a.PaidUntilUtc, b.PaidUntilUtc),
            Earliest(a.EnforcementAnchorUtc, b.EnforcementAnchorUtc),
            // The OLDEST recorded problem. That is the conservative one to keep,
            // and the earlier copy may be the only one carrying it.
            Earliest(a.LicenseProblemSinceUtc, b.LicenseProblemSinceUtc));
    }

    /// <summary>
    /// Cheap watermark refresh called on every tick; persists only when the
    /// watermark actually moves forward.
    /// </summary>
    public void TouchWatermark(LicenseEnforcementState state, DateTime nowUtc)
    {
        // An equal or earlier time writes nothing, so per-tick calls cost only a comparison.
        if (nowUtc <= state.HighestSeenUtc)
            return;
        Save(state with { HighestSeenUtc = nowUtc });
    }

    public void Save(LicenseEnforcementState state)
    {
        // Encrypt ONCE, then fan the same envelope out, so a failure on one
        // store cannot leave the copies mismatched.
        byte[]? envelope = null;
        try
        {
            var json = JsonSerializer.Serialize(state);
            // DataProtectionScope.LocalMachine, not CurrentUser: the HKLM copy
            // must stay readable for every user who logs in on this machine.
            envelope = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);
        }
        catch
        {
            return; // Cannot encrypt on this machine; keep whatever was stored.
        }

        // Each store is written independently: one that is un-writable
        // (admin rights) must not stop the others from carrying the state.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
            File.WriteAllBytes(StateFilePath, envelope);
        }
        catch
        {
        }

        WriteToRegistry(Registry.LocalMachine, envelope);
        WriteToRegistry(Registry.CurrentUser, envelope);
    }

    internal static void WriteToRegistry(RegistryKey hive, byte[] data, string valueName = RegistryValueName)
    {
        try
        {
            using var key = hive.CreateSubKey(RegistrySubKey);
            // CreateSubKey can return null, and the null-conditional call turns that into a silent
            // no-op.
            key?.SetValue(valueName, Convert.ToBase64String(data), RegistryValueKind.String);
        }
        catch
        {
        }
    }

    private static LicenseEnforcementState? ReadFromRegistry(RegistryKey hive)
    {
        try
        {
            using var key = hive.OpenSubKey(RegistrySubKey);
            if (key?.GetValue(RegistryValueName) is not string value)
                return null;
            // Invalid base-64, a failed decrypt or bad JSON all end in the catch and return null,
            // so the copy is treated as missing.
            return Decode(Convert.FromBase64String(value));
        }
        catch
        {
            return null;
        }
    }

    private static LicenseEnforcementState? Decode(byte[] encrypted)
    {
        var json = Encoding.UTF8.GetString(
            ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine));
        return JsonSerializer.Deserialize<LicenseEnforcementState>(json);
    }

    private static LicenseEnforcementState? ReadFromDisk()
    {
        try
        {
            if (!File.Exists(StateFilePath))
                return null;
            return Decode(File.ReadAllBytes(StateFilePath));
        }
        catch
        {
            return null;
        }
    }
}
