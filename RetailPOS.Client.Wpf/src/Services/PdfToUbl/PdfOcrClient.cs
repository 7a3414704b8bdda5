using System.Diagnostics;
using System.IO;
using System.Text;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// Runs the bundled RetailPOS.PdfOcr.exe helper over a scanned PDF and
/// returns its plain-text lines. The shell never links the native OCR
/// engine, so a missing helper or missing language data degrades to a
/// "can't read this" message rather than a crash.
/// </summary>
public static class PdfOcrClient
{
    public const string HelperExe = "RetailPOS.PdfOcr.exe";

    /// <summary>The helper next to this assembly, or null when it isn't shipped.</summary>
    public static string? FindHelper()
    {
        var candidate = Path.Combine(AppContext.BaseDirectory, HelperExe);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Scanned pages can take a while to OCR, hence the two-minute default.
    /// </summary>
    public static OcrResult Read(string pdfPath, int timeoutMs = 120_000)
    {
        var exe = FindHelper();
        if (exe is null)
            return new OcrResult([], Failure.HelperMissing, null);

        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                ArgumentList = { pdfPath },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            });
            // Both pipes are drained before waiting; a helper that fills an unread pipe would
            // block and never exit.
            var stdoutTask = p!.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();
            // On timeout the partial output is discarded and the whole process tree is killed, so
            // no OCR child outlives the call.
            if (!p.WaitForExit(timeoutMs))
            {
                // Kill can throw if the helper exits between the wait and the kill; the timeout
                // result is returned either way.
                try { p.Kill(entireProcessTree: true); } catch { }
                return new OcrResult([], Failure.Failed, "timed out");
            }
            // After a completed WaitForExit the stdout read finishes, so Result does not block
            // indefinitely.
            return Parse(stdoutTask.Result);
        }
        catch (Exception ex)
        {
            return new OcrResult([], Failure.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Turns the helper's tab-separated output back into reading-order lines.
    /// Words are grouped by page, clustered into lines by vertical position,
    /// and sorted by x.
    /// </summary>
    public static OcrResult Parse(string output)
    {
        // Numbers are parsed with invariant culture, so a comma-decimal locale on the till does
        // not misread "12.5".
        double D(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        var words = new List<(int page, double left, double top, double h, string text)>();
        foreach (var raw in output.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            // A single E line fails the whole result and discards any words already parsed.
            if (l.StartsWith("E\t", StringComparison.Ordinal))
            {
                var err = l[2..];
                return new OcrResult([],
                    err == "NO_OCR_LANGUAGE" ? Failure.NoOcrLanguage : Failure.Failed, err);
            }
            if (l.StartsWith("W\t", StringComparison.Ordinal))
            {
                // Field 6 is the word text; splitting into at most 7 keeps any tabs inside it.
                var f = l.Split('\t', 7);
                if (f.Length >= 7 && !string.IsNullOrWhiteSpace(f[6]))
                    words.Add((int.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture),
                        D(f[2]), D(f[3]), D(f[5]), f[6].Trim()));
            }
        }

        var lines = new List<string>();
        foreach (var page in words.GroupBy(w => w.page).OrderBy(g => g.Key))
        {
            var ordered = page.ToList()
                .OrderBy(w => w.top + w.h / 2).ToList();

            var cur = new List<(int page, double left, double top, double h, string text)>();
            double curCenter = 0, curTol = 0;
            foreach (var w in ordered)
            {
                var center = w.top + w.h / 2;
                // Words join the line while their centre stays within the first word's tolerance;
                // the anchor is never moved, so a slanted scan line can break into several.
                if (cur.Count > 0 && Math.Abs(center - curCenter) > curTol)
                {
                    lines.Add(string.Join(" ", cur.OrderBy(c => c.left).Select(c => c.text)));
                    cur.Clear();
                }
                // Tolerance is 45% of the first word's height with a floor of 4, e.g. h=20 gives
                // 9, h=6 gives 4.
                if (cur.Count == 0) { curCenter = center; curTol = Math.Max(4, w.h * 0.45); }
                cur.Add(w);
            }
            if (cur.Count > 0)
                lines.Add(string.Join(" ", cur.OrderBy(c => c.left).Select(c => c.text)));
        }

        return new OcrResult(lines, Failure.None, null);
    }

    public sealed record OcrResult(IReadOnlyList<string> Lines, Failure Failure, string? Error);

    public enum Failure { None, HelperMissing, NoOcrLanguage, Failed }
}
