/*
 * Reads and writes onboarding artifacts: the CSR, the private key, compliance and production
 * certificates with their secrets, the request id and expiry. It also stores signed submissions,
 * all at paths supplied by ZatcaPaths. Secrets and the private key are written through
 * SecretProtector.ProtectPortable and read back through Unprotect. A blob still in machine-bound
 * form is rewritten portably once it has been read. Most writes go through Write, and the Has*
 * properties report which stages' files exist.
 */
using ZatcaPhase2.Config;

using ZatcaPhase2.Models;

using ZatcaPhase2.Security;

using System.Text.Json;



namespace ZatcaPhase2.Services;



/// <summary>

/// Persists CSR/certificates/secrets + outbound XMLs in an env/VAT-isolated layout.

/// </summary>

public sealed class FileStore

{

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly ZatcaPaths _paths;



    public FileStore(ZatcaPaths paths) => _paths = paths;



    public void SaveCsr(string csrPem, string privateKeyPem)

    {

        Write(_paths.CsrPem, csrPem);

        Write(_paths.PrivateKeyPem, SecretProtector.ProtectPortable(privateKeyPem));

    }



    public void SaveComplianceCsid(CsidResult r)

    {

        Write(_paths.ComplianceCertPem, r.Certificate);

        Write(_paths.ComplianceSecretTxt, SecretProtector.ProtectPortable(r.Secret));

        Write(_paths.ComplianceRequestIdTxt, r.RequestId);

    }



    public void SaveProductionCsid(CsidResult r)

    {

        // The certificate must be written before its expiry is read back from that same file
        // below.
        Write(_paths.ProductionCertPem, r.Certificate);

        Write(_paths.ProductionSecretTxt, SecretProtector.ProtectPortable(r.Secret));

        // Cache the certificate's own notAfter date; fall back to a year from now

        // when it cannot be read.

        var notAfter = CertificateInfo.ReadNotAfterUtc(_paths.ProductionCertPem)

                       ?? DateTime.UtcNow.AddDays(365);

        // An invariant culture keeps the stored text independent of the machine's locale.
        Write(_paths.ProductionExpiryTxt, notAfter.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));

    }



    /// <summary>
    /// File.ReadAllText throws if no compliance CSID has been saved; surrounding whitespace is
    /// trimmed.
    /// </summary>
    public string ReadComplianceRequestId() => File.ReadAllText(_paths.ComplianceRequestIdTxt).Trim();



    public CertificateInfo LoadComplianceCert() =>

        new(File.ReadAllText(_paths.ComplianceCertPem), ReadProtected(_paths.ComplianceSecretTxt, "ZATCA compliance certificate secret"));



    public CertificateInfo LoadProductionCert() =>

        new(File.ReadAllText(_paths.ProductionCertPem), ReadProtected(_paths.ProductionSecretTxt, "ZATCA production certificate secret"));



    /// <summary>Real notAfter of the cached production cert, or null if absent/unreadable.</summary>

    public DateTime? ProductionCertificateNotAfterUtc() =>

        CertificateInfo.ReadNotAfterUtc(_paths.ProductionCertPem);



    /// <summary>Remove issued certificate material and the compliance status.</summary>

    public void ClearIssuedCertificates()

    {

        // The CSR and private key are left in place; files that do not exist are skipped.
        var files = new[]

        {

            _paths.ComplianceCertPem, _paths.ComplianceSecretTxt, _paths.ComplianceRequestIdTxt,

            _paths.ProductionCertPem, _paths.ProductionSecretTxt, _paths.ProductionExpiryTxt,

            _paths.ComplianceStatusJson

        };

        foreach (var f in files)

            if (File.Exists(f)) File.Delete(f);

    }



    public void ClearComplianceChecks()

    {

        // Only the compliance status file is removed; certificates stay.
        if (File.Exists(_paths.ComplianceStatusJson)) File.Delete(_paths.ComplianceStatusJson);

    }



    /// <summary>
    /// Decrypts a stored secret, passing purpose to Unprotect alongside the file text.
    /// </summary>
    private static string ReadProtected(string path, string purpose)

    {

        var raw = File.ReadAllText(path);

        var plain = SecretProtector.Unprotect(raw, purpose);

        // Opportunistic migration: a machine-bound key file, once readable in

        // this session, is rewritten in the portable form.

        if (SecretProtector.IsMachineBound(raw))

        {

            try { Write(path, SecretProtector.ProtectPortable(plain)); }

            catch { /* keep the still-working old blob rather than lose access */ }

        }

        return plain;

    }



    private static void Write(string path, string body)

    {

        // Writes to path.tmp and then moves it over the target with overwrite, so a failed write
        // leaves the old file intact rather than truncated. A leftover .tmp is overwritten on the
        // next call.
        var tmp = path + ".tmp";

        File.WriteAllText(tmp, body);

        File.Move(tmp, path, true);

    }



    /// <summary>
    /// HasCsr needs both the CSR and key files, while HasPrivateKey checks the key alone.
    /// </summary>
    public bool HasCsr => File.Exists(_paths.CsrPem) && File.Exists(_paths.PrivateKeyPem);

    public bool HasComplianceCsid => File.Exists(_paths.ComplianceCertPem) && File.Exists(_paths.ComplianceSecretTxt);

    public bool HasProductionCsid => File.Exists(_paths.ProductionCertPem) && File.Exists(_paths.ProductionSecretTxt);

    public bool HasPrivateKey => File.Exists(_paths.PrivateKeyPem);

    public bool HasDevCsid => File.Exists(_paths.DevCertPem) && File.Exists(_paths.DevSecretTxt);



    public string ReadCsr() => File.ReadAllText(_paths.CsrPem);

    /// <summary>
    /// Applies the same machine-bound migration as ReadProtected, using a fixed purpose string.
    /// </summary>
    public string ReadPrivateKey()

    {

        var raw = File.ReadAllText(_paths.PrivateKeyPem);

        var plain = SecretProtector.Unprotect(raw, "ZATCA private key");

        if (SecretProtector.IsMachineBound(raw))

        {

            try { Write(_paths.PrivateKeyPem, SecretProtector.ProtectPortable(plain)); }

            catch { /* keep still-working old blob */ }

        }

        return plain;

    }

    public void SavePrivateKey(string pem) => Write(_paths.PrivateKeyPem, SecretProtector.ProtectPortable(pem));



    public void SaveDevCsid(string certBody)

    {

        // Dev files are written directly rather than through Write, and the secret is the fixed
        // text dev-secret.
        File.WriteAllText(_paths.DevCertPem, certBody);

        File.WriteAllText(_paths.DevSecretTxt, "dev-secret");

    }



    public CertificateInfo LoadDevCert() => CertificateInfo.FromFiles(_paths.DevCertPem, _paths.DevSecretTxt);



    /// <summary>
    /// Stores the signed XML plus its hash and QR text in a folder chosen by type, document and
    /// stage, named from the VAT and invoice number. A repeated invoice number overwrites the
    /// earlier files. Request, response and meta JSON are added only when an exchange is given.
    /// Returns the XML path.
    /// </summary>
    public string SaveSubmission(string type, string document, string stage, string invoiceNumber,

        SignedInvoice signed, ApiExchange? exchange)

    {

        var dir = _paths.XmlDir(type, document, stage);

        var safeNo = ZatcaPaths.BuildFileName(_paths.Vat, invoiceNumber);

        var path = Path.Combine(dir, safeNo + ".xml");

        File.WriteAllText(path, signed.Xml);

        File.WriteAllText(Path.Combine(dir, safeNo + ".hash.txt"), signed.Hash);

        File.WriteAllText(Path.Combine(dir, safeNo + ".qr.txt"), signed.QrBase64);

        if (exchange is not null)

        {

            File.WriteAllText(Path.Combine(dir, safeNo + ".request.json"), exchange.RequestBody);

            File.WriteAllText(Path.Combine(dir, safeNo + ".response.json"), exchange.ResponseBody);

            // The meta file records the invoice number, UUID, hash, status code, stage and UTC
            // timestamp.
            File.WriteAllText(Path.Combine(dir, safeNo + ".meta.json"),

                JsonSerializer.Serialize(new { invoiceNumber, signed.Uuid, signed.Hash, exchange.StatusCode, stage, ts = DateTime.UtcNow }, JsonOpts));

        }

        return path;

    }

}
