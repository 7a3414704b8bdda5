using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>Sharing a screen design as a file - so a shop's layout can be
/// backed up, moved to another till, or kept as a template.
///
/// <para>The file is a plain <c>.bqlayout</c> package, a small zip a person can
/// open with any file manager and rename - no proprietary format, nothing to
/// find a tool for:</para>
/// <list type="bullet">
/// <item><c>layout.json</c> - the design itself, the same JSON the till keeps</item>
/// <item><c>preview.png</c> - a picture of the design, when one was given</item>
/// <item><c>package.json</c> - the package format and its version, the name,
/// the screen, who exported it, and when</item>
/// </list>
///
/// <para>The design itself travels as the till's own layout text, so there is
/// no second copy of the design format to drift apart.</para></summary>
public static class SalesLayoutPackage
{
    public const string Extension = ".bqlayout";

    public const string FileFilter =
        "Sales screen layout (*" + Extension + ")|*" + Extension;

    private const string FormatName = "bqlayout";
    private const int FormatVersion = 1;

    /// <summary>Package a design - return its bytes for the caller to write
    /// where it was asked to.</summary>
    public static byte[] Write(SalesLayout layout, string screen,
        byte[]? previewPng = null, string? exportedBy = null)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the zip is disposed, and the zip must be
        // disposed before ToArray so its central directory is written; reading the bytes inside
        // this block would give an unreadable package.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "layout.json", Encoding.UTF8.GetBytes(layout.ToJson()));
            var manifest = new Manifest(FormatName, FormatVersion, layout.Name,
                screen, DateTime.UtcNow, exportedBy);
            Add(zip, "package.json", JsonSerializer.SerializeToUtf8Bytes(manifest,
                new JsonSerializerOptions { WriteIndented = true }));
            // An empty preview is treated as none, so Read never returns a zero-length picture
            // from a package this method wrote.
            if (previewPng is { Length: > 0 }) Add(zip, "preview.png", previewPng);
        }
        // ToArray copies the whole buffer regardless of the current position, so no rewind is
        // needed after the zip finished writing.
        return stream.ToArray();
    }

    /// <summary>The parts of a package - the design, its name in the package
    /// (which may differ from the design's own), the screen, and whatever
    /// preview it carried.</summary>
    public sealed record Contents(SalesLayout Layout, string Name, string Screen,
        byte[]? PreviewPng, string? ExportedBy);

    /// <summary>Open a package. Anything that is not one - a damaged file, a
    /// zip without the right entries, a version of the design this program
    /// cannot read - fails with a reason a person can act on, never silently
    /// loading a default in its place.</summary>
    public static Contents Read(byte[] bytes)
    {
        ZipArchive archive;
        try
        {
            // Opening the zip is wrapped on its own because a failure here means the bytes are not
            // a zip at all; the archive is only put in a using block once it exists.
            archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            throw new InvalidDataException("This layout file is damaged or is not a screen layout file.", ex);
        }

        using (archive)
        {
            try
            {
                var manifestEntry = archive.GetEntry("package.json")
                    ?? throw new InvalidDataException("This is not a screen layout file (package.json is missing).");
                var layoutEntry = archive.GetEntry("layout.json")
                    ?? throw new InvalidDataException("This layout file has no layout in it.");
                // Passing null options means default, case-sensitive property names, which match
                // what Write produced from the same record.
                var manifest = JsonSerializer.Deserialize<Manifest>(
                    ReadAll(manifestEntry), (JsonSerializerOptions?)null)
                    ?? throw new InvalidDataException("This layout file is damaged.");
                if (manifest.Format != FormatName)
                    throw new InvalidDataException("This is not a screen layout file.");
                // Older versions are still read; only a newer one is refused, since its design
                // could hold things this program cannot show.
                if (manifest.Version > FormatVersion)
                    throw new InvalidDataException(
                        "This layout was made by a newer version of the program - update this program first, then import it.");
                // The layout is read only after the manifest passes, so a wrong or newer package
                // is reported as such rather than as a layout parse error.
                var layout = SalesLayout.FromJson(
                    Encoding.UTF8.GetString(ReadAll(layoutEntry)));
                var previewEntry = archive.GetEntry("preview.png");
                return new Contents(layout,
                    string.IsNullOrWhiteSpace(manifest.Name) ? layout.Name : manifest.Name,
                    manifest.Screen,
                    previewEntry is null ? null : ReadAll(previewEntry),
                    manifest.ExportedBy);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
            {
                throw new InvalidDataException(
                    "This layout file is damaged or is not a screen layout file.", ex);
            }
        }
    }

    private static void Add(ZipArchive zip, string name, byte[] data)
    {
        // Disposing the entry stream finishes the entry; ZipArchive in Create mode lets only one
        // entry be open at a time, so each must close before the next is added.
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(data);
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    private sealed record Manifest(string Format, int Version, string Name, string Screen,
        DateTime ExportedAtUtc, string? ExportedBy);
}
