using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// A shareable, single-file <b>invoice design bundle</b> (<c>.bqinvoice</c>).
///
/// <para>The bundle is a zip:
/// <code>
/// mydesign.bqinvoice              <i>a zip</i>
/// ├── design.json                 <i>the design's JSON text</i>
/// ├── package.json                <i>manifest: format, version, document type, name, when/who</i>
/// └── preview.png                 <i>optional preview picture</i>
/// </code>
/// A zip rather than one nested JSON keeps <c>preview.png</c> a plain file instead of a base64 blob
/// inside JSON, and lets both the A4 and the thermal designs share the same format.</para>
///
/// <para>Versioned, since <c>package.json</c>'s <c>version</c> is checked on import: a file written by a
/// <i>newer</i> build of this program is refused cleanly rather than half-applied.</para>
/// </summary>
public static class InvoiceDesignPackage
{
    /// <summary>The file extension of an invoice design bundle.</summary>
    public const string Extension = ".bqinvoice";

    /// <summary>
    /// This string takes the form "label|pattern" used by file dialogs to filter by extension.
    /// </summary>
    public const string FileFilter = "Invoice design (*.bqinvoice)|*.bqinvoice";

    /// <summary>What the zip <i>is</i>, in <c>package.json</c> - so a renamed <c>.zip</c> is not
    /// mistaken for a design (<c>format</c> is checked on import).</summary>
    private const string Format = "bqinvoice";

    /// <summary>The package shape's version; packages with a higher version are refused on import.</summary>
    private const int Version = 1;

    /// <summary><c>package.json</c>'s <c>documentType</c> for a <see cref="ThermalDesign"/> package.</summary>
    public const string ThermalDocumentType = "ThermalReceipt";

    public static byte[] Write(InvoiceDesign design, string name, string documentType, byte[]? previewPng = null, string? exportedBy = null)
        => Write(designJson: design.ToJson(), name: name, documentType: documentType, previewPng: previewPng, exportedBy: exportedBy);

    /// <summary>
    /// Takes the design as <b>its JSON text</b> rather than an <see cref="InvoiceDesign"/> or
    /// <see cref="ThermalDesign"/>, so one method serves both kinds and keeps the format, the manifest
    /// and the version in one place.
    /// </summary>
    public static byte[] Write(string designJson, string name, string documentType,
        byte[]? previewPng = null, string? exportedBy = null)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; the zip's
        // central directory is written only on that dispose, so the bytes are complete only after
        // this block closes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, "design.json", Encoding.UTF8.GetBytes(designJson));

            var manifest = new Manifest
            {
                Format = Format,
                Version = Version,
                Name = name,
                DocumentType = documentType,
                ExportedAtUtc = DateTime.UtcNow,
                ExportedBy = exportedBy
            };
            WriteEntry(zip, "package.json", JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true }));

            // A null or empty preview writes no preview.png at all, so Read returns a null preview
            // rather than zero bytes.
            if (previewPng is { Length: > 0 })
                WriteEntry(zip, "preview.png", previewPng);
        }
        // ToArray is taken after the archive block ends, since reading the stream earlier would
        // return a zip without its directory and it would not open again.
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a package from its bytes; the manifest's document type decides whether the design is
    /// read as a thermal or an A4 design.
    /// </summary>
    public static Contents Read(byte[] bytes)
    {
        ZipArchive zip;
        // The archive is opened outside the using block, because a failure here leaves no archive
        // to dispose and is reported as a damaged file.
        try { zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read); }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException)
        {
            // The bytes aren't a zip: report it as a damaged design file rather than the raw exception.
            throw new InvalidDataException("This invoice design file is damaged or is not an invoice design file.", e);
        }

        using (zip)
        {
            try
            {
                var manifestEntry = zip.GetEntry("package.json")
                                    ?? throw new InvalidDataException("This is not an invoice design file (package.json is missing).");
                var designEntry = zip.GetEntry("design.json")
                                  ?? throw new InvalidDataException("This invoice design file has no design in it.");

                // JsonSerializer matches names case-sensitively by default, so the manifest's keys
                // must keep the exact casing of the Manifest properties.
                var manifest = JsonSerializer.Deserialize<Manifest>(ReadEntry(manifestEntry))
                               ?? throw new InvalidDataException("This invoice design file is damaged.");
                if (manifest.Format != Format)
                    throw new InvalidDataException("This is not an invoice design file.");
                // Only a higher version is refused; an equal or lower one, including a missing
                // version that reads as zero, is accepted.
                if (manifest.Version > Version)
                    throw new InvalidDataException(
                        "This design was made by a newer version of the program - update this program first, then import it.");

                var designJson = Encoding.UTF8.GetString(ReadEntry(designEntry));
                var preview = zip.GetEntry("preview.png") is { } p ? ReadEntry(p) : null;

                // Any document type other than the thermal one, including an empty one, is read as
                // an A4 design.
                if (manifest.DocumentType == ThermalDocumentType)
                {
                    var d = ThermalDesign.FromJson(designJson);
                    // A blank manifest name falls back to the name stored inside the design
                    // itself.
                    return new Contents(Design: null, DesignJson: designJson, Name: string.IsNullOrWhiteSpace(manifest.Name) ? d.Name : manifest.Name!,
                        DocumentType: manifest.DocumentType, PreviewPng: preview, ExportedBy: manifest.ExportedBy);
                }

                var a4 = InvoiceDesign.FromJson(designJson);
                return new Contents(Design: a4, DesignJson: designJson, Name: string.IsNullOrWhiteSpace(manifest.Name) ? a4.Name : manifest.Name!,
                    DocumentType: manifest.DocumentType, PreviewPng: preview, ExportedBy: manifest.ExportedBy);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception e) when (e is JsonException or IOException or NotSupportedException)
            {
                // JSON, stream and unsupported-entry failures met while reading entries all become
                // one damaged-file message, keeping the original error as the inner exception.
                throw new InvalidDataException("This invoice design file is damaged or is not an invoice design file.", e);
            }
        }
    }

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>What <see cref="Read"/> hands back: <see cref="Design"/> is set for an A4 design and null
    /// for a thermal one; <see cref="DesignJson"/> always holds the design's JSON text.</summary>
    public sealed record Contents(InvoiceDesign? Design, string DesignJson, string Name, string DocumentType, byte[]? PreviewPng, string? ExportedBy)
    {
        /// <summary>
        /// This compares the exact string, so a differently cased document type counts as A4 here
        /// and in Read alike.
        /// </summary>
        public bool IsThermal => DocumentType == ThermalDocumentType;
    }

    /// <summary>The contents of <c>package.json</c>.</summary>
    public sealed class Manifest
    {
        public string Format { get; set; } = "";
        /// <summary>
        /// A manifest without a version reads as zero and so always passes the newer-version check.
        /// </summary>
        public int Version { get; set; }
        public string Name { get; set; } = "";
        public string DocumentType { get; set; } = "";
        public DateTime ExportedAtUtc { get; set; }
        public string? ExportedBy { get; set; }
    }
}
