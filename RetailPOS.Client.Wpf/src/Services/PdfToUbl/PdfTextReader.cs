using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// Pulls the reading-order text out of a PDF: PdfPig words grouped into
/// lines by their vertical position. This is the pure-managed leg of the
/// PDF→UBL converter; nothing here touches UI or EF.
/// </summary>
public static class PdfTextReader
{
    public static PdfTextResult Read(string path)
    {
        try
        {
            using var doc = PdfDocument.Open(path);
            var lines = new List<string>();
            foreach (var page in doc.GetPages())
                lines.AddRange(PageLines(page));

            // A PDF that is only scanned images extracts either nothing or a
            // string of control characters/whitespace. Either way there is no
            // text layer to work from.
            var hasTextLayer = lines.Any(l => l.Any(char.IsLetterOrDigit));
            return new PdfTextResult(lines, hasTextLayer, null);
        }
        catch (Exception ex)
        {
            // Any failure to open or parse the PDF comes back as an empty result with no text
            // layer rather than an exception.
            return new PdfTextResult([], false, ex.Message);
        }
    }

    /// <summary>
    /// Groups a page's words into lines, top to bottom, left to right. Word
    /// extraction order from PdfPig is not a reliable reading order, so it is
    /// re-derived from geometry instead.
    /// </summary>
    private static IEnumerable<string> PageLines(Page page)
    {
        var words = page.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderByDescending(w => w.BoundingBox.Bottom)
            .ThenBy(w => w.BoundingBox.Left)
            .ToList();

        var current = new List<Word>();
        double lineBottom = 0;
        double tolerance = 0;

        foreach (var w in words)
        {
            // A word starts a new line once its baseline is more than the tolerance from the
            // line's first word.
            if (current.Count > 0 &&
                Math.Abs(w.BoundingBox.Bottom - lineBottom) > tolerance)
            {
                yield return Join(current);
                current.Clear();
            }

            if (current.Count == 0)
            {
                lineBottom = w.BoundingBox.Bottom;
                // Tolerance is 40% of the first word's height, at least 2 points: a 10pt word
                // allows 4, a 3pt word 2.
                tolerance = Math.Max(2, w.BoundingBox.Height * 0.4);
            }
            current.Add(w);
        }

        if (current.Count > 0) yield return Join(current);
    }

    private static string Join(List<Word> words) =>
        string.Join(" ", words.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text));
}

public sealed record PdfTextResult(IReadOnlyList<string> Lines, bool HasTextLayer, string? Error);
