/*
 * Builds the signed invoice in a fixed order: the XML builder produces the document, InvoiceHasher
 * hashes it, and the stored private key signs that hash. The QR text is then assembled from values
 * read back out of the XML, together with the hash and the signature, and written into the QR
 * attachment. Last, the signature block is parsed and prepended to the root. The QR needs the
 * signature and the block needs both the hash and the signature, so these steps cannot be
 * reordered. The only shared state is the injected settings, file store and API client, and this
 * class never reads the API client.
 */
using System.Security;
using System.Xml;
using Org.BouncyCastle.Security;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

/// <summary>
/// Turns an <see cref="InvoiceInput"/> into the signed invoice: builds the UBL XML, hashes it,
/// signs the hash with the onboarded secp256k1 key, embeds the XAdES signature block in
/// ext:UBLExtensions and fills the QR placeholder. The sections added here are the ones the hash
/// leaves out, so the hash of the signed XML equals the hash of the unsigned one.
/// </summary>
public sealed class InvoiceProcessor
{
    private const string NsSig = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";
    private const string NsSac = "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2";
    private const string NsSbc = "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2";
    private const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
    private const string NsXades = "http://uri.etsi.org/01903/v1.3.2#";
    /// <summary>
    /// The same SHA-256 URI names the digest method of the certificate digest and of both signature
    /// references.
    /// </summary>
    private const string Sha256Uri = "http://www.w3.org/2001/04/xmlenc#sha256";

    private readonly CompanySettings _company;
    private readonly FileStore _store;
    private readonly ZatcaApiClient _api;

    public InvoiceProcessor(CompanySettings company, FileStore store, ZatcaApiClient api)
    {
        _company = company;
        _store = store;
        _api = api;
    }

    /// <summary>Returns the unsigned XML and the signed invoice (XML, hash, QR, UUID, signature).</summary>
    public (string UnsignedXml, SignedInvoice Signed) BuildDocument(InvoiceInput invoice, CertificateInfo cert)
    {
        // A new UUID is made on each call and handed both to the builder and back in
        // SignedInvoice.
        var uuid = Guid.NewGuid().ToString();
        var doc = new InvoiceXmlBuilder(_company).Build(invoice, uuid);
        // OuterXml is a string snapshot, so the QR and extension edits below do not reach it.
        var unsignedXml = doc.OuterXml;

        var hash = InvoiceHasher.Compute(doc);
        var key = CsrService.LoadPrivateKey(_store.ReadPrivateKey());
        // This signer runs SHA-256 over its input before ECDSA. The signed value is therefore
        // SHA-256 of the binary hash bytes, not of the XML text.
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, key);
        signer.BlockUpdate(hash.Binary, 0, hash.Binary.Length);
        // BouncyCastle returns the ECDSA signature DER-encoded, and it is stored here as Base64.
        var signature = Convert.ToBase64String(signer.GenerateSignature());

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cac", InvoiceXmlBuilder.NsCac);
        ns.AddNamespace("cbc", InvoiceXmlBuilder.NsCbc);
        // A missing node gives an empty string, so a missing date or amount reaches the QR as
        // empty text rather than throwing.
        string Text(string xpath) => doc.SelectSingleNode(xpath, ns)?.InnerText ?? "";

        // QR tags 1-9 from the values written in the XML itself; the certificate's own signature
        // (tag 9) goes on simplified invoices only.
        var qr = QrCodeGenerator.Build(
            _company.EffectiveSellerName,
            _company.Vat,
            Text("/*/cbc:IssueDate") + "T" + Text("/*/cbc:IssueTime"),
            Text("/*/cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"),
            Text("/*/cac:TaxTotal/cbc:TaxAmount"),
            hash.Base64,
            signature,
            cert.PublicKeyDer,
            invoice.IsSimplified ? cert.CertSignature : null);
        // The null-forgiving operator means an invoice built without a QR reference throws a
        // NullReferenceException here.
        doc.SelectSingleNode("/*/cac:AdditionalDocumentReference[cbc:ID='QR']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", ns)!
            .InnerText = qr;

        var extensions = new XmlDocument { PreserveWhitespace = true };
        extensions.LoadXml(SignatureBlock(hash.Base64, signature, cert));
        // ImportNode is needed because a node from another XmlDocument cannot be inserted
        // directly. PrependChild makes UBLExtensions the root's first child.
        doc.DocumentElement!.PrependChild(doc.ImportNode(extensions.DocumentElement!, true));

        return (unsignedXml, new SignedInvoice(doc.OuterXml, hash.Base64, qr, uuid, signature));
    }

    /// <summary>
    /// The ext:UBLExtensions block: the enveloped XAdES signature whose first reference digests the
    /// invoice (the hash) and whose second digests the signed properties (signing time and
    /// certificate digest, issuer and serial).
    /// </summary>
    private static string SignatureBlock(string invoiceHash, string signature, CertificateInfo cert)
    {
        // The signed-properties text is built once because the same string is both digested into
        // the second reference and embedded inside ds:Object. The two copies must match character
        // for character. The signing time is UTC to the second with no zone suffix, formatted with
        // the invariant culture so the machine's culture cannot change it. The issuer name is
        // XML-escaped.
        var signedProperties =
            $"<xades:SignedProperties xmlns:xades=\"{NsXades}\" xmlns:ds=\"{NsDs}\" Id=\"xadesSignedProperties\">" +
            "<xades:SignedSignatureProperties>" +
            $"<xades:SigningTime>{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}</xades:SigningTime>" +
            "<xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
            $"<ds:DigestMethod Algorithm=\"{Sha256Uri}\"/><ds:DigestValue>{cert.CertHash}</ds:DigestValue>" +
            "</xades:CertDigest><xades:IssuerSerial>" +
            $"<ds:X509IssuerName>{SecurityElement.Escape(cert.FormattedIssuer)}</ds:X509IssuerName>" +
            $"<ds:X509SerialNumber>{cert.SerialNumber}</ds:X509SerialNumber>" +
            "</xades:IssuerSerial></xades:Cert></xades:SigningCertificate>" +
            "</xades:SignedSignatureProperties></xades:SignedProperties>";

        // Each transform drops the named element and everything under it from the digested
        // content. UBLExtensions and the QR reference are written after hashing, so they have to
        // be among the excluded parts.
        string Exclude(string path) =>
            "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\">" +
            $"<ds:XPath>not(//ancestor-or-self::{path})</ds:XPath></ds:Transform>";

        // SignatureValue carries the signature computed in BuildDocument over the invoice hash.
        // The first reference's DigestValue is that same hash, and the certificate goes in KeyInfo
        // as CleanBase64.
        return
            $"<ext:UBLExtensions xmlns:ext=\"{InvoiceXmlBuilder.NsExt}\"><ext:UBLExtension>" +
            "<ext:ExtensionURI>urn:oasis:names:specification:ubl:dsig:enveloped:xades</ext:ExtensionURI>" +
            $"<ext:ExtensionContent><sig:UBLDocumentSignatures xmlns:sig=\"{NsSig}\" xmlns:sac=\"{NsSac}\" xmlns:sbc=\"{NsSbc}\">" +
            $"<sac:SignatureInformation><cbc:ID xmlns:cbc=\"{InvoiceXmlBuilder.NsCbc}\">urn:oasis:names:specification:ubl:signature:1</cbc:ID>" +
            "<sbc:ReferencedSignatureID>urn:oasis:names:specification:ubl:signature:Invoice</sbc:ReferencedSignatureID>" +
            $"<ds:Signature xmlns:ds=\"{NsDs}\" Id=\"signature\"><ds:SignedInfo>" +
            "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/>" +
            "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256\"/>" +
            "<ds:Reference Id=\"invoiceSignedData\" URI=\"\"><ds:Transforms>" +
            Exclude("ext:UBLExtensions") + Exclude("cac:Signature") +
            Exclude("cac:AdditionalDocumentReference[cbc:ID='QR']") +
            "<ds:Transform Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/></ds:Transforms>" +
            $"<ds:DigestMethod Algorithm=\"{Sha256Uri}\"/><ds:DigestValue>{invoiceHash}</ds:DigestValue></ds:Reference>" +
            "<ds:Reference Type=\"http://www.w3.org/2000/09/xmldsig#SignatureProperties\" URI=\"#xadesSignedProperties\">" +
            $"<ds:DigestMethod Algorithm=\"{Sha256Uri}\"/><ds:DigestValue>{Hashing.Base64OfHexSha256(signedProperties)}</ds:DigestValue>" +
            "</ds:Reference></ds:SignedInfo>" +
            $"<ds:SignatureValue>{signature}</ds:SignatureValue>" +
            $"<ds:KeyInfo><ds:X509Data><ds:X509Certificate>{cert.CleanBase64}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>" +
            $"<ds:Object><xades:QualifyingProperties xmlns:xades=\"{NsXades}\" Target=\"signature\">{signedProperties}</xades:QualifyingProperties></ds:Object>" +
            "</ds:Signature></sac:SignatureInformation></sig:UBLDocumentSignatures></ext:ExtensionContent>" +
            "</ext:UBLExtension></ext:UBLExtensions>";
    }
}
