/*
 * Builds the on-disk folder layout for one ZATCA environment and VAT number. The constructor
 * creates outputRoot/zatca/<env>/<VAT digits>, and the credential, state and dev file paths are
 * plain names under that root that create nothing when read. The document and demo folder members
 * create their directory on every read.
 */
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Config;

public sealed class ZatcaPaths
{
    private readonly string _outputRoot;

    public string Root { get; }
    public string Env { get; }
    public string Vat { get; }

    public ZatcaPaths(string outputRoot, ZatcaEnvironment env, string vat)
    {
        _outputRoot = outputRoot;
        Directory.CreateDirectory(outputRoot); // Ensure root exists

        Env = env.Name();
        // Characters that are not digits, such as spaces or dashes, are dropped, so "300 123-4"
        // and "3001234" share one folder.
        Vat = new string(vat.Where(char.IsDigit).ToArray()); // Strict digits only
        // The root is created here, so the file path getters below can return bare names.
        Root = EnsureDir(Path.Combine(outputRoot, "zatca", Env, Vat));
    }

    // Optional: Demo output folder
    public string DemoRoot => EnsureDir(Path.Combine(_outputRoot, "demo"));

    // Subfolder of the demo output folder
    public string DemoDir(string folder) => EnsureDir(Path.Combine(DemoRoot, folder));

    // ─────────────────────────────────────────────
    // CREDENTIAL AND STATE PATHS
    // ─────────────────────────────────────────────
    public string PrivateKeyPem => Path.Combine(Root, "private.pem");
    public string CsrPem => Path.Combine(Root, "certificate.csr");

    // Compliance
    public string ComplianceCertPem => Path.Combine(Root, "compliance_cert.pem");
    public string ComplianceSecretTxt => Path.Combine(Root, "compliance_secret.txt");
    public string ComplianceRequestIdTxt => Path.Combine(Root, "compliance_request_id.txt");

    // Production
    public string ProductionCertPem => Path.Combine(Root, "production_cert.pem");
    public string ProductionSecretTxt => Path.Combine(Root, "production_secret.txt");
    public string ProductionExpiryTxt => Path.Combine(Root, "production_expiry.txt");

    // Metadata & State
    public string MetadataJson => Path.Combine(Root, "metadata.json");
    public string ComplianceStatusJson => Path.Combine(Root, "compliance_status.json");
    public string StateJson => Path.Combine(Root, "zatca_state.json");

    // Dev override paths
    public string DevCertPem => Path.Combine(Root, "dev_cert.pem");
    public string DevSecretTxt => Path.Combine(Root, "dev_secret.txt");

    // Submitted XML paths
    public string XmlDir(string type, string document, string stage)
    {
        // The value is lowercased before the check, so "Standard" passes, and the folder names
        // always come out lowercase. For example, ("Standard", "Credit", "Cleared") gives
        // Root/standard/credit/cleared.
        type = ValidateAndLower(type.ToLowerInvariant(), "type", "simplified", "standard");
        document = ValidateAndLower(document.ToLowerInvariant(), "document", "invoice", "credit", "debit");
        stage = ValidateAndLower(stage.ToLowerInvariant(), "stage", "submitted", "cleared", "reported", "failed");

        return EnsureDir(Path.Combine(Root, type, document, stage));
    }

    // Helper for sanitized filenames
    public static string BuildFileName(string vat, string number)
    {
        var cleanVat = new string(vat.Where(char.IsDigit).ToArray());
        var now = DateTime.UtcNow;
        // Every character that is not a letter or digit becomes a dash, so "INV/7" becomes "INV-7"
        // and cannot add a path separator.
        var safeNumber = new string(number.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());

        // The result has no extension. Two calls in the same UTC second with the same number give
        // the same name.
        return $"{cleanVat}_{now:yyyyMMdd}T{now:HHmmss}_{safeNumber}";
    }

    // Ensures directory exists and returns the path
    private static string EnsureDir(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    // Helper to validate input against the allowed values
    private static string ValidateAndLower(string value, string paramName, params string[] allowed)
    {
        // The comparison is exact and case-sensitive, so callers must pass values that are already
        // lowercased.
        if (!allowed.Contains(value))
        {
            throw new InvalidOperationException($"Invalid ZATCA {paramName} '{value}'. Allowed: {string.Join(", ", allowed)}.");
        }

        return value;
    }
}
