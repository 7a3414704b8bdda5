/*
 * Produces a secp256k1 key pair and a PKCS#10 certificate signing request for a company, returning
 * both as PEM text. Generate validates the settings, builds the subject name and an
 * extensionRequest attribute, then signs the request with the new private key. The attribute holds
 * the environment's template name plus a directory-name SAN. Free-text fields pass through
 * SanEscape before they enter either name. LoadPrivateKey reads a PEM private key back into a
 * BouncyCastle key parameter.
 */
using System.Text.RegularExpressions;

using ZatcaPhase2.Models;

using Org.BouncyCastle.Asn1;

using Org.BouncyCastle.Asn1.Pkcs;

using Org.BouncyCastle.Asn1.Sec;

using Org.BouncyCastle.Asn1.X509;

using Org.BouncyCastle.Crypto;

using Org.BouncyCastle.Crypto.Generators;

using Org.BouncyCastle.Crypto.Parameters;

using Org.BouncyCastle.OpenSsl;

using Org.BouncyCastle.Security;

using Org.BouncyCastle.Utilities.Encoders;

using Org.BouncyCastle.Pkcs;

using Org.BouncyCastle.Asn1.X9;



namespace ZatcaPhase2.Services;



/// <summary>

/// Generates secp256k1 keys + CSR with the ZATCA certificate template and SAN extensions.

/// </summary>

public sealed class CsrService

{

    private const string CodeSigningProduction = "ZATCA-Code-Signing";

    private const string CodeSigningSimulation = "PREZATCA-Code-Signing";

    private const string CodeSigningSandbox = "TSTZATCA-Code-Signing";

    private const string SanOid = "1.3.6.1.4.1.311.20.2";



    public CsrResult Generate(CompanySettings company)

    {

        // Validation runs first, so bad settings throw before any key is generated.
        company.Validate();

        var vat = company.NormalizedVat;

        var env = ZatcaEnvironmentExtensions.Parse(company.Environment);



        var keyPair = GenerateSecp256k1KeyPair();



        var subject = BuildSubject(company);



        // With no configured serial, one is built from the VAT and the current Unix time, e.g. VAT
        // 300000000000003 at 1700000000 gives PFZATCA-300000000000003-1700000000. Each call
        // therefore produces a new value.
        var deviceSerial = string.IsNullOrWhiteSpace(company.DeviceSerialNumber)

            ? $"PFZATCA-{vat}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"

            : company.DeviceSerialNumber;

        // Escaping strips | and = from the inputs, so they cannot break this layout; hyphens
        // survive, so a generated serial is kept whole.
        var sanString = $"1-{SanEscape(company.SolutionName)}|2-{SanEscape(company.SolutionModel)}|3-{SanEscape(deviceSerial)}";

        // A blank mask falls back to 1100; a given mask is only trimmed, not escaped.
        var invoiceType = string.IsNullOrWhiteSpace(company.InvoiceTypeMask) ? "1100" : company.InvoiceTypeMask.Trim();

        // Blank parts are dropped before joining, e.g. building 1234 with no subdivision gives
        // "1234, SA"; SA is always present.
        var location = string.Join(", ", new[] { company.BuildingNumber, company.CitySubdivisionName, "SA" }

            .Where(s => !string.IsNullOrWhiteSpace(s)));



        var extension = BuildExtensionRequest(

            Sas(env), sanString, vat, invoiceType, location, SanEscape(company.BranchIndustry));



        // The extensions are carried in the PKCS#9 extensionRequest attribute, where a CA reads
        // requested extensions in a PKCS#10 request.
        var attrs = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,

            new DerSet(extension)));



        // The request is signed with the new private key using ECDSA over SHA-256 and carries the
        // matching public key.
        var csr = new Pkcs10CertificationRequest(

            "SHA256WITHECDSA", subject, keyPair.Public, attrs, keyPair.Private);



        return new CsrResult(ToPem(csr), ToPem(keyPair.Private));

    }



    /// <summary>
    /// Uses named-curve domain parameters with a fresh SecureRandom, so the key refers to secp256k1
    /// by OID.
    /// </summary>
    public static AsymmetricCipherKeyPair GenerateSecp256k1KeyPair()

    {

        var curveOid = SecObjectIdentifiers.SecP256k1;

        var curve = SecNamedCurves.GetByName("secp256k1");

        var domain = new ECNamedDomainParameters(curveOid, curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());

        var gen = new ECKeyPairGenerator();

        gen.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));

        return gen.GenerateKeyPair();

    }



    /// <summary>
    /// Any enum value other than the three listed throws.
    /// </summary>
    private static string Sas(ZatcaEnvironment env) => env switch

    {

        ZatcaEnvironment.Production => CodeSigningProduction,

        ZatcaEnvironment.Simulation => CodeSigningSimulation,

        ZatcaEnvironment.Sandbox => CodeSigningSandbox,

        _ => throw new ArgumentOutOfRangeException(nameof(env))

    };



    /// <summary>
    /// Pairs each OID with the value at the same index. An empty OrganizationName falls back to
    /// CompanyName and a blank BranchName to Main Branch; the country is fixed to SA.
    /// </summary>
    private static X509Name BuildSubject(CompanySettings c)

    {

        // Subject: CN + O + OU (branch) + C

        var oids = new List<DerObjectIdentifier>

        {

            X509Name.CN,

            X509Name.O,

            X509Name.OU,

            X509Name.C

        };



        var values = new List<string>

        {

            SanEscape(c.CommonName),

            SanEscape(c.OrganizationName.Length > 0 ? c.OrganizationName : c.CompanyName),

            SanEscape(string.IsNullOrWhiteSpace(c.BranchName) ? "Main Branch" : c.BranchName),

            "SA"

        };



        return new X509Name(oids, values);

    }



    /// <summary>

    /// Builds the extensionRequest:

    ///   certificate template name (1.3.6.1.4.1.311.20.2) as a PrintableString, and

    ///   SubjectAlternativeName with a directoryName of SN (solution|model|serial), UID (VAT),

    ///   title (invoice type), registeredAddress (location) and businessCategory (industry).

    /// </summary>

    private static DerSequence BuildExtensionRequest(string templateName, string sanString, string vat,

        string invoiceType, string locationText, string industry)

    {

        var gen = new X509ExtensionsGenerator();

        gen.AddExtension(new DerObjectIdentifier(SanOid), false,

            new DerPrintableString(templateName));



        // These OIDs pair by position with the values in sanDv, so both lists must keep the same
        // order and length.
        var sanDn = new List<DerObjectIdentifier>

        {

            X509Name.Surname,

            new DerObjectIdentifier("0.9.2342.19200300.100.1.1"),

            X509Name.T,

            new DerObjectIdentifier("2.5.4.26"),

            new DerObjectIdentifier("2.5.4.15")

        };

        var sanDv = new List<string>

        {

            sanString,

            vat,

            invoiceType,

            locationText,

            industry

        };

        var san = new X509Name(sanDn, sanDv);

        var generalNames = new GeneralNames(new GeneralName(GeneralName.DirectoryName, san));

        gen.AddExtension(X509Extensions.SubjectAlternativeName, false, generalNames);



        // The generated Extensions structure is re-encoded and parsed back as a plain DerSequence
        // so it can sit inside the attribute's DerSet.
        return (DerSequence)Asn1Object.FromByteArray(gen.Generate().GetEncoded());

    }



    /// <summary>
    /// Trims, then removes every character other than ASCII letters, digits, whitespace, hyphen and
    /// underscore; null gives an empty string. For example, "Acme &amp; Co." becomes "Acme  Co".
    /// </summary>
    private static string SanEscape(string? s) =>

        Regex.Replace((s ?? "").Trim(), @"[^a-zA-Z0-9\s\-_]", "");



    /// <summary>
    /// Writes a CSR or key through PemWriter; the CRLF replacement below makes the text identical
    /// on every platform.
    /// </summary>
    private static string ToPem(object o)

    {

        using var sw = new StringWriter();

        var pw = new PemWriter(sw);

        pw.WriteObject(o);

        var pem = sw.ToString();

        // Canonicalise line endings to "\n".

        return pem.Replace("\r\n", "\n");

    }

    public static Org.BouncyCastle.Crypto.AsymmetricKeyParameter LoadPrivateKey(string pem)

    {

        using var sr = new StringReader(pem);

        var pr = new PemReader(sr);

        var obj = pr.ReadObject();

        // A PEM holding a key pair yields its private half, and a bare key parameter is returned
        // as is; anything else throws.
        return obj switch

        {

            AsymmetricCipherKeyPair kp => kp.Private,

            AsymmetricKeyParameter kp => kp,

            _ => throw new InvalidOperationException("Unsupported private key PEM.")

        };

    }



    public sealed record CsrResult(string CsrPem, string PrivateKeyPem);

}
