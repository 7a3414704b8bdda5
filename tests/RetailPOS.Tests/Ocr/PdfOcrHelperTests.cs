using System.Diagnostics;
using System.Text;

namespace RetailPOS.Tests.Ocr;

/// <summary>
/// Runs the built OCR helper (009) as the client does: one PDF path in, L/W/E lines out.
/// scan.pdf is a page image with no text layer holding "INVOICE 4711 فاتورة" and "TOTAL 250.75 SAR".
/// </summary>
public class PdfOcrHelperTests
{
    private static (int ExitCode, string[] Lines) RunHelper(string pdfPath)
    {
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RetailPOS.PdfOcr.dll"));
        psi.ArgumentList.Add(pdfPath);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "the helper did not finish in two minutes");
        return (p.ExitCode, stdout.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void ScannedPage_PrintsLanguagesAndItsWordsWithBoxes()
    {
        var (exitCode, lines) = RunHelper(Path.Combine(AppContext.BaseDirectory, "Ocr", "scan.pdf"));

        Assert.Equal(0, exitCode);
        Assert.Equal("L\ten,ar", lines[0]);
        var words = lines.Where(l => l.StartsWith("W\t", StringComparison.Ordinal))
            .Select(l => l.Split('\t'))
            .ToDictionary(f => f[6], f => (Page: int.Parse(f[1]), X: double.Parse(f[2]), Y: double.Parse(f[3])));
        foreach (var known in new[] { "INVOICE", "4711", "فاتورة", "TOTAL", "250.75", "SAR" })
            Assert.True(words.ContainsKey(known), $"'{known}' not read; got: {string.Join(" ", words.Keys)}");
        // The Arabic word comes from the second pass and sits right of 4711 on the first line;
        // boxes are on the 2400-wide output scale.
        Assert.All(words.Values, w => Assert.Equal(1, w.Page));
        Assert.InRange(words["فاتورة"].X, words["4711"].X, 2400);
        Assert.True(words["INVOICE"].Y < words["TOTAL"].Y);
    }

    [Fact]
    public void MissingFile_PrintsErrorLineAndExitsWithOne()
    {
        var (exitCode, lines) = RunHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf"));

        Assert.Equal(1, exitCode);
        Assert.StartsWith("E\t", Assert.Single(lines));
    }
}
