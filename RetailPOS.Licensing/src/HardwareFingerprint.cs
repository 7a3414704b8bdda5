using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RetailPOS.Licensing;

public static class HardwareFingerprint
{
    public static string GetCurrentDeviceFingerprint()
    {
        // Always produces the per-component code, never the legacy combined hash.
        return ReadComponents().Hashes().ToCode();
    }

    /// <summary>
    /// Gathers every machine component software can read, normalised and ready
    /// for hashing.  Queries are best-effort: any failing or locked-down source
    /// falls back to a safe default so the fingerprint never throws.
    /// </summary>
    public static DeviceComponents ReadComponents()
    {
        var cpu = QueryWmi("Win32_Processor", "ProcessorId");
        var board = QueryWmi("Win32_BaseBoard", "SerialNumber");
        var disk = QueryPrimaryDiskId();
        var machineGuid = QueryMachineGuid();

        return new DeviceComponents(cpu, board, disk, machineGuid);
    }

    /// <summary>
    /// Computes the device fingerprint to present for a licence: the legacy
    /// combined hash when the licence holds a legacy code, otherwise the
    /// per-component code.
    /// </summary>
    public static string CurrentCodeFor(string licenseFingerprint)
    {
        var components = ReadComponents();
        // A licence that does not parse as a per-component code is treated as legacy, so the
        // current legacy combined hash is returned instead.
        return !DeviceHashes.TryParse(licenseFingerprint, out _)
            ? components.LegacyCombined()
            : components.Hashes().ToCode();
    }

    /// <summary>
    /// A null current fingerprint means the live machine is read; a supplied one is compared as
    /// text and, if that fails, component by component.
    /// </summary>
    public static bool Matches(string licenseFingerprint, string? currentFingerprint = null)
    {
        if (string.IsNullOrWhiteSpace(licenseFingerprint))
        {
            return false;
        }

        licenseFingerprint = licenseFingerprint.Trim();

        // A supplied legacy code matches only on exact text equality; the subset tolerance applies
        // only when the machine is read directly.
        if (currentFingerprint != null)
        {
            currentFingerprint = currentFingerprint.Trim();

            // Quick path: the codes are literally equal (legacy or per-component).
            if (string.Equals(licenseFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
                return true;

            // Per-component codes: tolerate a partial hardware change.
            return DeviceHashes.TryParse(licenseFingerprint, out var licence)
                && DeviceHashes.TryParse(currentFingerprint, out var current)
                && licence.Matches(current);
        }

        // No code supplied: compare against the machine's current components.
        return Matches(licenseFingerprint, ReadComponents());
    }

    /// <summary>
    /// Tolerance differs by form: per-component licences need the matching rule in DeviceHashes,
    /// while legacy licences accept any subset hash.
    /// </summary>
    public static bool Matches(string licenseFingerprint, DeviceComponents components)
    {
        if (string.IsNullOrWhiteSpace(licenseFingerprint)) return false;
        licenseFingerprint = licenseFingerprint.Trim();

        // Per-component licence: at least two components must still match.
        if (DeviceHashes.TryParse(licenseFingerprint, out var licence))
        {
            return licence.Matches(components.Hashes());
        }

        // Legacy combined licence: accept the full combination or any subset of
        // components, so a partial hardware change does not lock the licence.
        return components.LegacyCandidates().Any(c =>
            string.Equals(c, licenseFingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Hashes a single component the same way the fingerprint does.</summary>
    internal static string Hash(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Trimming before hashing keeps stray whitespace from changing the hash. Only the first
        // sixteen hex characters, eight bytes of SHA-256, are kept, matching the field length
        // TryParse checks.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim()))).Substring(0, 16);
    }

    private static string QueryMachineGuid()
    {
        try
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // value as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid")?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string QueryWmi(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {query}");
            // The first non-blank value wins, so on multi-socket machines only one processor's id
            // is used.
            foreach (ManagementBaseObject device in searcher.Get())
            {
                var value = device[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch
        {
            // Non-Windows / non-WMI-capable execution context; empty signals "unknown".
        }

        return string.Empty;
    }

    /// <summary>Serial number of the first non-USB disk, ordered by device id.</summary>
    private static string QueryPrimaryDiskId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, SerialNumber FROM Win32_DiskDrive WHERE InterfaceType != 'USB'");
            // Ordering by device id keeps the chosen disk stable across runs, since WMI does not
            // guarantee result order.
            foreach (var device in searcher.Get().Cast<ManagementObject>().OrderBy(d => d["DeviceID"]?.ToString(), StringComparer.Ordinal))
            {
                var serial = device["SerialNumber"]?.ToString();
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    return serial.Trim();
                }
            }
        }
        catch
        {
            // No WMI access — empty signals "unknown" and is skipped by the hash.
        }

        return string.Empty;
    }
}
