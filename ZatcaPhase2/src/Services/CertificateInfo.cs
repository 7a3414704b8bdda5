using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZatcaPhase2.Security;

namespace ZatcaPhase2.Services;

/// <summary>One stored production certificate: the Base64 body (BASE64(PEM)) + plaintext secret.</summary>
public sealed class CertificateInfo
{
    private readonly Org.BouncyCastle.X509.X509Certificate _certParsed;

    public string RawCertificate { get; }
    public string Secret { get; }

    public CertificateInfo(string rawCertificate, string secret)
    {
        // Trimming first keeps stray newlines from a file out of the auth header,
        // which encodes Secret verbatim.
        RawCertificate = rawCertificate.Trim();
        Secret = secret.Trim();
        // CleanBase64 strips PEM header, footer and whitespace, so a bare Base64 body or a full
        // PEM both decode; invalid Base64 throws here, so a bad certificate fails at construction.
        var der = Convert.FromBase64String(CleanBase64);
        _certParsed = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(der);
    }

    /// <summary>Load from the plaintext cert + DPAPI-protected secret files.</summary>
    public static CertificateInfo FromFiles(string certPath, string secretPath)
        => new(File.ReadAllText(certPath), SecretProtector.Unprotect(File.ReadAllText(secretPath), "ZATCA certificate secret"));

    /// <summary>Best-effort expiry of the cert file (Base64(PEM)); null if missing/unparseable.</summary>
    public static DateTime? ReadNotAfterUtc(string certPath)
    {
        if (!File.Exists(certPath)) return null;
        try
        {
            var pem = File.ReadAllText(certPath);
            var b64 = new string(pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")
                                     .Where(c => !char.IsWhiteSpace(c)).ToArray());
            var cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Convert.FromBase64String(b64));
            // Any read, decode or parse failure yields null rather than throwing, so callers can
            // treat it as unknown expiry.
            return cert?.NotAfter.ToUniversalTime();
        }
        catch { return null; }
    }

    /// <summary>PEM body without header/footer/whitespace — embedded into the XML.</summary>
    public string CleanBase64 => new string(RawCertificate
        .Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")
        .Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Base64(hex-string SHA-256 of cert) — the X509CertificateHash DigestValue.</summary>
    public string CertHash => Hashing.Base64OfHexSha256(CleanBase64);

    /// <summary>DER bytes of the cert's SubjectPublicKeyInfo.</summary>
    public byte[] PublicKeyDer => _certParsed.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded();

    /// <summary>Signature bytes of the certificate.</summary>
    public byte[] CertSignature => _certParsed.GetSignature();

    /// <summary>Decimal SerialNumber.</summary>
    public string SerialNumber => _certParsed.SerialNumber.ToString();

    /// <summary>RFC-4514-style issuer, reversed RDN order.</summary>
    public string FormattedIssuer
    {
        get
        {
            var issuer = _certParsed.IssuerDN;
            var oids = issuer.GetOidList();
            var values = issuer.GetValueList();
            var parts = new List<string>();
            // OID and value lists are parallel, so index i pairs them; unknown OIDs stay as dotted
            // numbers.
            for (int i = 0; i < oids.Count; i++)
                parts.Add(OidToShortName(oids[i]) + "=" + values[i]);
            // The parsed DN order is reversed so the most specific RDN comes first, e.g. "CN=x,
            // DC=y" rather than "DC=y, CN=x".
            parts.Reverse();
            return string.Join(", ", parts);
        }
    }

    /// <summary>"Basic " + Base64( Base64(CleanBase64) + ":" + Secret ) — double-Base64.</summary>
    public string AuthHeaderValue
    {
        get
        {
            // The certificate body is Base64-encoded again as text, so the credential is double
            // Base64; the outer layer is the usual Basic scheme over "user:secret".
            var firstB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(CleanBase64));
            var inner = Convert.ToBase64String(Encoding.UTF8.GetBytes(firstB64 + ":" + Secret));
            return "Basic " + inner;
        }
    }

    private static string OidToShortName(Org.BouncyCastle.Asn1.DerObjectIdentifier oid) => oid.Id switch
    {
        "2.5.4.3" => "CN",
        "2.5.4.10" => "O",
        "2.5.4.11" => "OU",
        "2.5.4.6" => "C",
        "0.9.2342.19200300.100.1.25" => "DC",
        _ => oid.Id
    };
}
