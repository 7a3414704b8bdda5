/*
 * Hashes a deep copy, so the caller's document keeps its extensions, signature and QR reference.
 * The digest is returned both as Base64 and as raw bytes, and both describe the same SHA-256
 * value.
 */
using System.Security.Cryptography;

using System.Xml;


using System.Xml.Schema;

using Org.BouncyCastle.Crypto;

using Org.BouncyCastle.OpenSsl;

using ZatcaPhase2.Config;

using ZatcaPhase2.Models;



namespace ZatcaPhase2.Services;



/// <summary>

/// Computes the canonical invoice hash per ZATCA spec:

///  1. Remove ext:UBLExtensions, cac:Signature, cac:AdditionalDocumentReference[cbc:ID='QR']

///  2. Canonicalize with XmlDsigC14N

///  3. SHA-256 -> Base64 (hash) and raw bytes

/// </summary>

public static class InvoiceHasher

{

    public sealed record HashResult(string Base64, byte[] Binary);



    public static HashResult Compute(XmlDocument source)

    {

        var clone = (XmlDocument)source.CloneNode(true);

        clone.PreserveWhitespace = true;

        var ns = new XmlNamespaceManager(clone.NameTable);

        ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");

        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");

        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");

        // Each Remove drops only the first node matching its XPath; the // prefix finds it at any
        // depth.
        Remove(clone, ns, "//ext:UBLExtensions");

        Remove(clone, ns, "//cac:Signature");

        Remove(clone, ns, "//cac:AdditionalDocumentReference[cbc:ID='QR']");



        var t = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();

        t.LoadInput(clone);

        // The canonical output is copied into memory so the whole byte sequence can be hashed in a
        // single call.
        using var stream = (Stream)t.GetOutput(typeof(Stream));

        using var ms = new MemoryStream();

        stream.CopyTo(ms);

        var binary = Hashing.Sha256(ms.ToArray());

        return new HashResult(Convert.ToBase64String(binary), binary);

    }



    private static void Remove(XmlDocument doc, XmlNamespaceManager ns, string xpath)

    {

        var node = doc.SelectSingleNode(xpath, ns);

        // A missing element is ignored, so documents without these parts hash without error.
        if (node is not null) node.ParentNode?.RemoveChild(node);

    }

}
