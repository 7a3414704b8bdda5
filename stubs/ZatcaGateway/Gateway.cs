// Stand-in for the ZATCA (Fatoora) gateway: the onboarding, compliance, reporting and clearance endpoints, served on 127.0.0.1.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ZatcaGateway;

/// <summary>
/// The local gateway: issues compliance and production certificates from its own CA for the
/// key in the CSR, checks each invoice's hash and signature, and keeps which compliance
/// documents each compliance certificate has passed. State lives in memory for the process.
/// </summary>
public sealed class Gateway : IAsyncDisposable
{
    /// <summary>The compliance documents (type code, and "01" standard / "02" simplified) a production CSID needs.</summary>
    private static readonly string[] RequiredDocuments =
        { "388-01", "381-01", "383-01", "388-02", "381-02", "383-02" };

    private sealed record Issued(X509Certificate Certificate, string Secret, long RequestId, bool Production)
    {
        public HashSet<string> Passed { get; } = new();
    }

    private readonly object _lock = new();
    private readonly SecureRandom _random = new();
    private readonly AsymmetricCipherKeyPair _caKey;
    private readonly X509Name _caName = new("CN=Local Fatoora Gateway CA,DC=local");
    private readonly Dictionary<string, Issued> _issued = new();
    private long _nextRequestId = 1234567890123;
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    private Gateway()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, _random));
        _caKey = gen.GenerateKeyPair();
    }

    /// <summary>Builds the gateway's web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args) => new Gateway().Build(args);

    /// <summary>Starts a gateway in this process on a free loopback port; <see cref="BaseUri"/> is its root.</summary>
    public static async Task<Gateway> StartAsync()
    {
        var gateway = new Gateway();
        gateway._app = gateway.Build(Array.Empty<string>());
        await gateway._app.StartAsync();
        gateway.BaseUri = gateway._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return gateway;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    private WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapPost("/compliance", ComplianceCsid);
        app.MapPost("/production/csids", ProductionCsid);
        app.MapPost("/compliance/invoices", ctx => Invoice(ctx, production: false, kind: null));
        app.MapPost("/invoices/reporting/single", ctx => Invoice(ctx, production: true, kind: "02"));
        app.MapPost("/invoices/clearance/single", ctx => Invoice(ctx, production: true, kind: "01"));
        return app;
    }

    // ---------------------------------------------------------------- onboarding

    private async Task ComplianceCsid(HttpContext ctx)
    {
        var otp = ctx.Request.Headers["OTP"].ToString();
        // Any six digits pass here, whereas the real gateway accepts only the OTP issued on the
        // Fatoora portal.
        if (otp.Length != 6 || !otp.All(char.IsDigit))
        {
            await Error(ctx, 400, "Invalid-OTP", "The OTP must be the six digits issued on the portal.");
            return;
        }
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        Pkcs10CertificationRequest csr;
        try
        {
            var pem = Encoding.UTF8.GetString(Convert.FromBase64String(body.RootElement.GetProperty("csr").GetString()!));
            csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(pem)).ReadObject();
            if (!csr.Verify()) throw new InvalidOperationException();
        }
        catch (Exception)
        {
            await Error(ctx, 400, "Invalid-CSR", "The CSR cannot be read or its signature does not verify.");
            return;
        }
        var info = csr.GetCertificationRequestInfo();
        await Respond(ctx, Issue(info.Subject, csr.GetPublicKey(), csr.GetRequestedExtensions(), production: false));
    }

    private async Task ProductionCsid(HttpContext ctx)
    {
        var compliance = Authenticate(ctx);
        if (compliance is null || compliance.Production) { ctx.Response.StatusCode = 401; return; }
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var requestId = body.RootElement.TryGetProperty("compliance_request_id", out var r) ? r.ToString() : "";
        if (requestId != compliance.RequestId.ToString())
        {
            await Error(ctx, 400, "Invalid-Request-ID", "compliance_request_id does not belong to this compliance CSID.");
            return;
        }
        string[] missing;
        lock (_lock) missing = RequiredDocuments.Where(d => !compliance.Passed.Contains(d)).ToArray();
        if (missing.Length > 0)
        {
            await Error(ctx, 400, "Missing-Compliance-Steps", "Compliance invoices not yet passed: " + string.Join(", ", missing));
            return;
        }
        var cert = compliance.Certificate;
        var extensions = cert.CertificateStructure.TbsCertificate.Extensions;
        await Respond(ctx, Issue(cert.SubjectDN, cert.GetPublicKey(), extensions, production: true));
    }

    /// <summary>Signs a certificate for the given subject and key with the gateway CA, carrying the requested extensions.</summary>
    private Issued Issue(X509Name subject, AsymmetricKeyParameter publicKey, X509Extensions? extensions, bool production)
    {
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(new BigInteger(63, _random).Add(BigInteger.One));
        gen.SetIssuerDN(_caName);
        gen.SetSubjectDN(subject);
        gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(production ? 5 : 1));
        gen.SetPublicKey(publicKey);
        if (extensions is not null)
            foreach (var oid in extensions.ExtensionOids)
            {
                var e = extensions.GetExtension(oid);
                gen.AddExtension(oid, e.IsCritical, e.GetParsedValue());
            }
        var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", _caKey.Private, _random));
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        lock (_lock)
        {
            var issued = new Issued(cert, secret, _nextRequestId++, production);
            _issued[Convert.ToBase64String(cert.GetEncoded())] = issued;
            return issued;
        }
    }

    private static Task Respond(HttpContext ctx, Issued issued) => ctx.Response.WriteAsJsonAsync(new
    {
        requestID = issued.RequestId,
        dispositionMessage = "ISSUED",
        binarySecurityToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(issued.Certificate.GetEncoded()))),
        secret = issued.Secret,
        errors = (string[]?)null,
    });

    /// <summary>
    /// Basic credentials are Base64(certificate body) and the secret; the certificate must be one
    /// this gateway issued, with its own secret. Null when they are missing or wrong.
    /// </summary>
    private Issued? Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..]));
            var colon = pair.IndexOf(':');
            var body = Encoding.UTF8.GetString(Convert.FromBase64String(pair[..colon]));
            lock (_lock)
                return _issued.TryGetValue(body, out var issued) && issued.Secret == pair[(colon + 1)..] ? issued : null;
        }
        catch (FormatException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ---------------------------------------------------------------- invoices

    /// <summary>
    /// Checks one invoice: the hash recomputed from the XML must equal the one sent, the UUID must
    /// match, and the signature must verify with the caller's certificate. <paramref name="kind"/>
    /// "02" (reporting) takes simplified documents, "01" (clearance) standard; null (compliance) either.
    /// </summary>
    private async Task Invoice(HttpContext ctx, bool production, string? kind)
    {
        var caller = Authenticate(ctx);
        if (caller is null || caller.Production != production) { ctx.Response.StatusCode = 401; return; }

        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var root = body.RootElement;
        var sentHash = root.TryGetProperty("invoiceHash", out var h) ? h.GetString() ?? "" : "";
        var sentUuid = root.TryGetProperty("uuid", out var u) ? u.GetString() ?? "" : "";
        var errors = new List<(string Code, string Message)>();
        string xmlText = "", document = "";
        try
        {
            xmlText = Encoding.UTF8.GetString(Convert.FromBase64String(root.GetProperty("invoice").GetString()!));
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(xmlText);
            var ns = Namespaces(xml);
            var hash = InvoiceHash(xml, ns);
            if (hash != sentHash)
                errors.Add(("invoiceHash_QRCODE_INVALID", "The invoice hash does not match the invoice content."));
            if (xml.SelectSingleNode("/*/cbc:UUID", ns)?.InnerText != sentUuid)
                errors.Add(("invalid-invoice-uuid", "The UUID does not match the invoice."));
            var signature = xml.SelectSingleNode("//ds:SignatureValue", ns)?.InnerText ?? "";
            if (!SignatureValid(caller.Certificate, Convert.FromBase64String(hash), signature))
                errors.Add(("signature-invalid", "The invoice signature does not verify with the certificate."));
            var type = xml.SelectSingleNode("/*/cbc:InvoiceTypeCode", ns) as XmlElement;
            var name = type?.GetAttribute("name") ?? "";
            document = (type?.InnerText ?? "") + "-" + (name.Length >= 2 ? name[..2] : "");
            if (kind is not null && !name.StartsWith(kind, StringComparison.Ordinal))
                errors.Add(("invoiceTypeCode", kind == "01"
                    ? "Only standard invoices are cleared; report simplified ones."
                    : "Only simplified invoices are reported; clear standard ones."));
        }
        catch (Exception e) when (e is FormatException or XmlException or KeyNotFoundException or InvalidOperationException)
        {
            errors.Add(("invalid-invoice", "The invoice cannot be read: " + e.Message));
        }

        var standard = document.EndsWith("-01", StringComparison.Ordinal);
        var passed = errors.Count == 0;
        if (passed && !production)
            lock (_lock) caller.Passed.Add(document);

        ctx.Response.StatusCode = passed ? 200 : 400;
        await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
        {
            ["validationResults"] = new
            {
                status = passed ? "PASS" : "ERROR",
                infoMessages = passed ? new[] { new { type = "INFO", code = "XSD_ZATCA_VALID", message = "Complied with UBL 2.1 standards" } } : [],
                warningMessages = Array.Empty<object>(),
                errorMessages = errors.Select(e => new { type = "ERROR", code = e.Code, message = e.Message }),
            },
            [standard ? "clearanceStatus" : "reportingStatus"] = passed ? (standard ? "CLEARED" : "REPORTED") : (standard ? "NOT_CLEARED" : "NOT_REPORTED"),
            ["clearedInvoice"] = passed && kind == "01" ? Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlText)) : null,
        });
    }

    private static XmlNamespaceManager Namespaces(XmlDocument xml)
    {
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        return ns;
    }

    /// <summary>Base64 SHA-256 of the canonical invoice without its extensions, signature and QR reference.</summary>
    private static string InvoiceHash(XmlDocument xml, XmlNamespaceManager ns)
    {
        var copy = (XmlDocument)xml.CloneNode(true);
        foreach (var path in new[] { "//ext:UBLExtensions", "//cac:Signature", "//cac:AdditionalDocumentReference[cbc:ID='QR']" })
            foreach (var node in copy.SelectNodes(path, ns)!.Cast<XmlNode>().ToList())
                node.ParentNode!.RemoveChild(node);
        var c14n = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
        c14n.LoadInput(copy);
        using var canonical = (Stream)c14n.GetOutput(typeof(Stream));
        return Convert.ToBase64String(SHA256.HashData(canonical));
    }

    private static bool SignatureValid(X509Certificate cert, byte[] hash, string signatureBase64)
    {
        try
        {
            var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
            verifier.Init(false, cert.GetPublicKey());
            verifier.BlockUpdate(hash, 0, hash.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch (Exception) { return false; }
    }

    private static async Task Error(HttpContext ctx, int status, string code, string message)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { errors = new[] { new { code, message } } });
    }
}
