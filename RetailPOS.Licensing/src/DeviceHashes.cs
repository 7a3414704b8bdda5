namespace RetailPOS.Licensing;

/// <summary>
/// Per-component device hashes for a single activation.  When a machine's hardware
/// changes the next verification can still succeed if enough components match, so a
/// single board swap no longer forces a new activation.
/// </summary>
/// <remarks>
/// The activation code embeds each hashed component in order, separated by
/// dashes.  Verification parses the four components and reports how many of
/// the machine's current components match.
/// </remarks>
public record DeviceHashes(string Cpu, string Board, string Disk, string Guid)
{
    private const string Prefix = "BQ2-";

    /// <summary>Encodes the hashes into the activation-code form.</summary>
    public string ToCode()
    {
        // An empty component is written as sixteen zeros so every code keeps four fixed-width
        // fields that TryParse accepts.
        return Prefix + string.Join("-", new[] { Cpu, Board, Disk, Guid }.Select(v => v.Length == 0 ? Zero : v));
    }

    /// <summary>Parses an activation code; returns false for legacy full-hash codes.</summary>
    public static bool TryParse(string code, out DeviceHashes hashes)
    {
        // Hashes is assigned before any early return so callers always get a non-null value, even
        // on failure.
        hashes = new DeviceHashes("", "", "", "");
        if (code == null) return false;
        code = code.Trim();
        if (!code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;

        var parts = code[Prefix.Length..].Split('-');
        if (parts.Length != 4) return false;
        // Each field must be exactly sixteen characters, the length Hash produces; legacy
        // full-length hashes fail here and are handled separately.
        if (parts.Any(p => p.Length != 16)) return false;

        hashes = new DeviceHashes(Norm(parts[0]), Norm(parts[1]), Norm(parts[2]), Norm(parts[3]));
        return true;
    }

    private const string Zero = "0000000000000000";

    /// <summary>
    /// The zero placeholder maps back to empty so a missing component stays neutral in Matches.
    /// </summary>
    internal static string Norm(string v) => v == Zero ? "" : v.ToUpperInvariant();

    /// <summary>
    /// Counts matching components between this licence and the current device.
    /// Requires at least two matches, or all present components when fewer than two are present.
    /// </summary>
    public bool Matches(DeviceHashes other)
    {
        int present = 0, matched = 0;
        Compare(Cpu, other.Cpu);
        Compare(Board, other.Board);
        Compare(Disk, other.Disk);
        Compare(Guid, other.Guid);
        // Example: with three components present two must match; with one present that one must
        // match; with none present it fails.
        return present > 0 && matched >= Math.Min(2, present);

        void Compare(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return;  // missing component is neutral
            present++;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) matched++;
        }
    }
}
