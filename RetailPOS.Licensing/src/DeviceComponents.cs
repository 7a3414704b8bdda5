namespace RetailPOS.Licensing;

/// <summary>
/// Raw, normalised machine components used to build a device hash.
/// Every component is read once so a single activation produces one hash
/// per component, allowing partial hardware changes to be tolerated.
/// </summary>
public record DeviceComponents(string Cpu, string Board, string Disk, string MachineGuid)
{
    /// <summary>The legacy combined fingerprint (CPU, board and disk hashed together).</summary>
    public string LegacyCombined()
    {
        // Empty components are dropped before joining, so a missing disk changes the joined text
        // rather than leaving an empty field between separators.
        var raw = string.Join("|", new[] { Cpu, Board, Disk }.Where(c => !string.IsNullOrWhiteSpace(c)));
        if (string.IsNullOrWhiteSpace(raw))
        {
            // With no readable hardware the hash falls back to machine name and OS version, so it
            // changes when either of those changes.
            raw = $"{Environment.MachineName}|{Environment.OSVersion.VersionString}";
        }

        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Candidate hashes of every non-empty combination of components considered
    /// acceptable as a match — lets a licence bound by combined hash still be
    /// recognised when only part of the machine changed.
    /// </summary>
    public IEnumerable<string> LegacyCandidates()
    {
        var components = new[] { Cpu, Board, Disk };
        // Masks 1 to 7 cover every non-empty subset of the three components; bit 0 is CPU, bit 1
        // board, bit 2 disk.
        for (var mask = 1; mask < 8; mask++)
        {
            var values = components
                .Where((_, i) => ((1 << i) & mask) != 0 && !string.IsNullOrWhiteSpace(components[i]))
                .ToList();
            // A subset made only of empty components yields nothing, so no candidate is the hash
            // of an empty string.
            if (values.Count == 0) continue;

            yield return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(string.Join("|", values))));
        }

        // With every component present, mask 7 already yields this hash, so it may appear twice;
        // the fallback case is reached only here.
        yield return LegacyCombined();
    }

    /// <summary>Hashed components for hardware-tolerant matching.</summary>
    public DeviceHashes Hashes() => new(
        HardwareFingerprint.Hash(Cpu),
        HardwareFingerprint.Hash(Board),
        HardwareFingerprint.Hash(Disk),
        HardwareFingerprint.Hash(MachineGuid));
}
