// Stand-in for the Windows PDF/OCR WinRT APIs: Windows.Data.Pdf, reading pages with pdfinfo and rendering them with pdftoppm (poppler-utils).
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly string _path;

    private PdfDocument(string path, uint pageCount) { _path = path; PageCount = pageCount; }

    public uint PageCount { get; }

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
    {
        var info = await Tool.RunTextAsync("pdfinfo", file.Path);
        var pages = Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline);
        if (!pages.Success) throw new InvalidDataException("pdfinfo gave no page count for " + file.Path);
        return new PdfDocument(file.Path, uint.Parse(pages.Groups[1].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>Pages are numbered from 0 here and from 1 for poppler.</summary>
    public PdfPage GetPage(uint pageIndex)
    {
        if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var number = (pageIndex + 1).ToString(CultureInfo.InvariantCulture);
        var info = Tool.RunTextAsync("pdfinfo", "-f", number, "-l", number, _path).GetAwaiter().GetResult();
        var size = Regex.Match(info, @"size:\s+([\d.]+) x ([\d.]+) pts");
        var rot = Regex.Match(info, @"rot:\s+(\d+)");
        double w = double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture), h = double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture);
        // A page turned a quarter is rendered on its side, so its width and height swap.
        if (rot.Success && int.Parse(rot.Groups[1].Value, CultureInfo.InvariantCulture) % 180 == 90) (w, h) = (h, w);
        // Points (1/72 inch) to device-independent pixels (1/96 inch).
        return new PdfPage(_path, number, new Size(w * 96 / 72, h * 96 / 72));
    }
}

public sealed class PdfPage : IDisposable
{
    private readonly string _path;
    private readonly string _number;

    internal PdfPage(string path, string number, Size size) { _path = path; _number = number; Size = size; }

    public Size Size { get; }

    /// <summary>Writes the page as a PNG of the asked size into the stream.</summary>
    public async Task RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        var png = await Tool.RunAsync("pdftoppm", "-f", _number, "-l", _number, "-singlefile", "-png",
            "-scale-to-x", options.DestinationWidth.ToString(CultureInfo.InvariantCulture),
            "-scale-to-y", options.DestinationHeight == 0 ? "-1" : options.DestinationHeight.ToString(CultureInfo.InvariantCulture),
            _path);
        outputStream.Data.Write(png);
        outputStream.Data.Position = 0;
    }

    public void Dispose() { }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
}
