/*
 * Persists the result of each compliance check per environment and VAT number in one JSON file,
 * and reports which of the six required checks have passed. Every method reloads the file, so
 * nothing is cached between calls. Record does a read-modify-write on the file and stamps it with
 * this tracker's environment and VAT. AllRequiredPassed, PendingOrFailed and Print only read it.
 */
using System.Text.Json;
using ZatcaPhase2.Config;
using ZatcaPhase2.Models;
using Console = System.Console;

namespace ZatcaPhase2.Services;

/// <summary>Per-environment compliance check results.</summary>
public sealed class ComplianceTracker
{
    /// <summary>The six compliance checks that MUST all pass for production-readiness.</summary>
    public static readonly string[] RequiredKeys =
    {
        "standard-invoice", "standard-credit-note", "standard-debit-note",
        "simplified-invoice", "simplified-credit-note", "simplified-debit-note",
    };

    private readonly string _compliancePath;
    private readonly ZatcaEnvironment _env;
    private readonly string _vat;

    public ComplianceTracker(ZatcaPaths paths, ZatcaEnvironment env, string vat)
    {
        _compliancePath = paths.ComplianceStatusJson;
        _env = env;
        _vat = vat;
    }

    public ComplianceStatus Load()
    {
        // A missing file yields an empty status tagged with the current environment and VAT. A
        // file whose JSON is the literal null gets the same result. Malformed JSON makes the
        // deserializer throw.
        if (!File.Exists(_compliancePath))
            return new ComplianceStatus { Environment = _env.Name(), Vat = _vat };
        var loaded = JsonSerializer.Deserialize<ComplianceStatus>(File.ReadAllText(_compliancePath));
        if (loaded == null)
            loaded = new ComplianceStatus { Environment = _env.Name(), Vat = _vat };
        return loaded;
    }

    public void Record(string key, ComplianceCheckEntry entry)
    {
        var status = Load();
        // These overwrite whatever environment and VAT the loaded file carried.
        status.Environment = _env.Name();
        status.Vat = _vat;
        status.Checks[key] = entry;
        // The flag is recomputed over the six required keys after the new entry is stored, so a
        // failing re-run of a passed key clears it. Extra keys never affect it.
        status.AllRequiredPassed = RequiredKeys.All(k => status.Checks.TryGetValue(k, out var e) && e.Passed);
        status.UpdatedAt = DateTime.UtcNow;
        File.WriteAllText(_compliancePath, JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>True when all six required compliance checks passed for the configured environment.</summary>
    public bool AllRequiredPassed()
    {
        var status = Load();
        // This uses the Checks dictionary directly rather than the stored AllRequiredPassed flag.
        return RequiredKeys.All(k => status.Checks.TryGetValue(k, out var e) && e.Passed);
    }

    /// <summary>Human list of required checks not yet passed.</summary>
    public List<string> PendingOrFailed()
    {
        var status = Load();
        var pending = new List<string>();
        foreach (var key in RequiredKeys)
        {
            // For example, a missing key gives "standard-invoice (not run)", while a failed entry
            // gives the key followed by its Status in parentheses.
            if (!status.Checks.TryGetValue(key, out var e)) { pending.Add(key + " (not run)"); continue; }
            if (!e.Passed) pending.Add(key + " (" + e.Status + ")");
        }
        return pending;
    }

    public void Print()
    {
        var status = Load();
        Console.WriteLine($"\nCompliance checks [{_env.Name()}] VAT {_vat}:");
        foreach (var key in RequiredKeys)
        {
            if (status.Checks.TryGetValue(key, out var e))
                Console.WriteLine($"   {(e.Passed ? "✓" : "✗")} {key,-24} {e.Status,-8} (HTTP {e.HttpStatus})");
            else
                Console.WriteLine($"   • {key,-24} not run");
        }

        // This prints the flag stored by the last Record, not a recomputed one.
        Console.WriteLine("   => all required passed: " + (status.AllRequiredPassed ? "YES" : "NO"));
        Console.WriteLine("   file: " + _compliancePath);
    }
}
