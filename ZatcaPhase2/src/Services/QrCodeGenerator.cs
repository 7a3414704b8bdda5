/*
 * Encodes tag/value pairs as Tag-Length-Value bytes (one tag byte, one length byte, then the raw
 * value) and returns the result as base64. Add calls collect pairs in a list in call order, and
 * nothing is written until EncodeBase64 runs. Build chains the Adds for tags 1 to 8 and appends
 * tag 9 only when certificate signature bytes are given. For example, Add(1, "AB") produces the
 * bytes 01 02 41 42.
 */
using System.IO;
using System.Text;

namespace ZatcaPhase2.Services;

/// <summary>
/// Minimal Tag-Length-Value (TLV) encoder for ZATCA QR codes.
/// Produces the base64 string of the encoded tags.
/// </summary>
public sealed class QrCodeGenerator
{
    /// <summary>
    /// Keeps insertion order, which becomes the tag order in the encoded output.
    /// </summary>
    private readonly List<(byte Tag, byte[] Value)> fields = new();

    public QrCodeGenerator Add(int tag, string value)
    {
        return Add(tag, Encoding.UTF8.GetBytes(value));
    }

    public QrCodeGenerator Add(int tag, byte[] value)
    {
        // The length is written as one byte, so a 256-byte value would not fit; it is rejected
        // before anything is stored.
        if (value.Length > 255)
            throw new InvalidOperationException($"QR tag {tag} value exceeds 255 bytes ({value.Length}).");
        fields.Add(((byte)tag, value));
        return this;
    }

    public string EncodeBase64()
    {
        using var ms = new MemoryStream();
        foreach (var (tag, value) in fields)
        {
            ms.WriteByte(tag);
            // This cast cannot lose data because Add has already rejected values longer than 255
            // bytes.
            ms.WriteByte((byte)value.Length);
            ms.Write(value, 0, value.Length);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Standard builder for Tags 1-9 given the canonical invoice components.</summary>
    public static string Build(
        string sellerName,
        string sellerVat,
        string timestampIso,
        string totalInclVat,
        string vatTotal,
        string invoiceHashB64,
        string signatureB64,
        byte[] publicKeyDer,
        byte[] certSignature)
    {
        var gen = new QrCodeGenerator()
            .Add(1, sellerName)
            .Add(2, sellerVat)
            .Add(3, timestampIso)
            .Add(4, totalInclVat)
            .Add(5, vatTotal)
            .Add(6, invoiceHashB64)
            .Add(7, signatureB64)
            .Add(8, publicKeyDer);

        // When certSignature is null, tag 9 is left out and the output ends after tag 8.
        if (certSignature != null)
            gen.Add(9, certSignature);

        return gen.EncodeBase64();
    }
}
