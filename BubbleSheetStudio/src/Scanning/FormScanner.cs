using BubbleSheetStudio.Models;
using BubbleSheetStudio.Rendering;
using System.Collections.Generic;
using System.Linq;

namespace BubbleSheetStudio.Scanning;

/// <summary>
/// Turns a photo of a filled-in form into per-field read results, using the form's own saved
/// design as the reference map.
///
/// The photo position is estimated from the four corner fiducial markers. When all four are
/// found, a projective transform is fitted to them. Otherwise an affine transform is built from
/// three of the markers that were found. Every bubble center is mapped through this transform
/// to pixel coordinates, and the bubble's interior is sampled to decide how filled it is.
/// </summary>
public static class FormScanner
{
    /// <summary>A field whose top answer is this far ahead (in “fill” points) of the runner-up
    /// gets a clear “winner” — below this it's reported as ambiguous/unreadable rather than a
    /// confident read.</summary>
    private const double MinWinningMargin = 0.12;

    /// <summary>Scans a completed single-sheet form photo against its source design.</summary>
    public static List<FieldReadResult> Scan(System.Drawing.Bitmap photo, FormDesign design)
        => ScanPage(photo, design, design.Pages[0]);

    /// <summary>
    /// Scans one completed photo per page of the form, in page order. Each photo is read
    /// against its own page's FormPage.Blocks. Throws if the number of photos doesn't match the
    /// page count, rather than silently scanning the wrong page.
    /// </summary>
    public static List<FieldReadResult> ScanMultiPage(
        IReadOnlyList<System.Drawing.Bitmap> photos, FormDesign design)
    {
        // Photos are matched to pages by position, so a missing or extra photo would shift every
        // later page onto the wrong design; the count check stops that before any scanning starts.
        if (photos.Count != design.Pages.Count)
            throw new System.InvalidOperationException(
                $"This form has {design.Pages.Count} page(s), but {photos.Count} photo(s) were provided — " +
                "exactly one photo is needed per page, in order.");

        var results = new List<FieldReadResult>();
        // Results are appended page by page, so the list stays in page order and then block order
        // within each page.
        for (int p = 0; p < design.Pages.Count; p++)
            results.AddRange(ScanPage(photos[p], design, design.Pages[p]));
        return results;
    }

    /// <summary>
    /// Scans one page's photo against that page's own blocks.
    /// </summary>
    private static List<FieldReadResult> ScanPage(System.Drawing.Bitmap photo, FormDesign design, FormPage page)
    {
        // Markers are detected again for every photo, because each page is photographed separately
        // and can sit at its own angle and scale.
        var fiducials = FiducialDetector.Detect(photo);
        var transform = BuildTransform(design, fiducials);
        double pixelsPerMm = EstimatePixelsPerMm(transform);

        var results = new List<FieldReadResult>();
        foreach (var block in page.Blocks)
        {
            // Label blocks produce no result at all, so the output can hold fewer entries
            // than the page has blocks.
            if (block.Type == BlockType.Label) continue;   // not answerable by mark/no mark
            results.Add(ReadBlock(photo, block, transform, pixelsPerMm));
        }
        return results;
    }

    private static ICoordinateTransform BuildTransform(FormDesign design, DetectedFiducials fiducials)
    {
        // Design-space positions of the four corner fiducials.
        const double fiducialInsetMm = 11.5;
        const double cornerBlockInsetMm = 9.5;
        // The top-left marker sits 11.5 mm in from both edges, while the other three sit 9.5 mm
        // in. These points must match where the markers are printed, or every mapped bubble is
        // shifted.
        var fallbackSource = new (double X, double Y)[]
        {
            (fiducialInsetMm, fiducialInsetMm),
            (design.PageWidthMm - cornerBlockInsetMm, cornerBlockInsetMm),
            (cornerBlockInsetMm, design.PageHeightMm - cornerBlockInsetMm),
            (design.PageWidthMm - cornerBlockInsetMm, design.PageHeightMm - cornerBlockInsetMm),
        };

        if (fiducials.HasAllFour)
        {
            // The argument order pairs each design corner with the marker found at that same
            // corner; swapping any pair mirrors or twists the whole map.
            return Homography.FromFourPointPairs(fallbackSource[0], fiducials.TopLeft,
                fallbackSource[1], fiducials.TopRight!.Value,
                fallbackSource[2], fiducials.BottomLeft!.Value,
                fallbackSource[3], fiducials.BottomRight!.Value);
        }

        // Some markers weren't found — fall back to an affine transform from the first three
        // that were found; fewer than three can't determine an affine map.
        var found = new List<((double X, double Y) Source, (double X, double Y) Dest)>
        {
            (fallbackSource[0], fiducials.TopLeft)
        };
        // TopLeft is always added without a check, so only the other three markers are optional.
        // The affine map uses the first three found, in the order TL, TR, BL, BR.
        if (fiducials.TopRight.HasValue) found.Add((fallbackSource[1], fiducials.TopRight.Value));
        if (fiducials.BottomLeft.HasValue) found.Add((fallbackSource[2], fiducials.BottomLeft.Value));
        if (fiducials.BottomRight.HasValue) found.Add((fallbackSource[3], fiducials.BottomRight.Value));

        // With only two point pairs, the six affine unknowns cannot be solved.
        if (found.Count < 3)
            throw new System.InvalidOperationException(
                "Not enough corner markers were found to compute a reliable position on this photo.");

        return AffineTransform.FromThreePointPairs(
            found[0].Source, found[0].Dest,
            found[1].Source, found[1].Dest,
            found[2].Source, found[2].Dest);
    }

    /// <summary>Estimates photo pixels per design millimeter from two points 10 mm apart in
    /// the page's own coordinate space — only used to set how big a window is sampled around
    /// each bubble, so an approximate value is fine.</summary>
    private static double EstimatePixelsPerMm(ICoordinateTransform transform)
    {
        // The scale is measured along the design X axis at the page origin, where it is about 10
        // mm from the top-left marker. Under perspective the scale changes across the page, so
        // this is only an estimate.
        var a = transform.Transform(0, 0);
        var b = transform.Transform(10, 0);
        // For example, if the two points map 80 px apart, the scale is 8 px/mm.
        return System.Math.Sqrt(System.Math.Pow(b.X - a.X, 2) + System.Math.Pow(b.Y - a.Y, 2)) / 10.0;
    }

    /// <summary>Reads one answer field. Each bubble of the block is reduced to a single
    /// "how dark is it?" number by sampling a window around its center. A ChoiceGrid block is
    /// read as one group; any other block is read column by column.</summary>
    private static FieldReadResult ReadBlock(System.Drawing.Bitmap photo, FormBlock block,
        ICoordinateTransform transform, double pixelsPerMm)
    {
        // One darkness sample per bubble, regardless of block type — the grouping below
        // decides how the samples are read.
        var bubbles = BubbleLayoutCalculator.CalculateBubbles(block);
        // Every bubble is sampled before any grouping, so grouping and choosing a winner never
        // touch the photo.
        var samples = bubbles
            .Select(b =>
            {
                var (px, py) = transform.Transform(b.CenterXMm, b.CenterYMm);
                // Using 0.55 of the printed radius keeps the window inside the ring. For example,
                // a 2 mm radius at 8 px/mm gives an 8.8 px half-width, so the window is a square
                // about 17 px across.
                double radiusPx = b.RadiusMm * pixelsPerMm * 0.55;   // sample just inside the printed circle, not the faint outline
                double fill = SampleDarkness(photo, px, py, radiusPx);
                return (Bubble: b, Fill: fill);
            })
            .ToList();

        // Every type other than ChoiceGrid is grouped by column, including Date and Numeric grids.
        return block.Type == BlockType.ChoiceGrid
            ? ReadSingleRow(block, samples)
            : ReadMultiColumn(block, samples);
    }

    /// <summary>All bubbles belong to one row (a ChoiceGrid) — exactly one is filled in.</summary>
    private static FieldReadResult ReadSingleRow(FormBlock block,
        List<(BubblePosition Bubble, double Fill)> samples)
    {
        var (value, confidence) = PickWinner(samples);
        return new FieldReadResult(
            block.Id,
            block.HostFieldKey,
            Value: value,
            Confidence: confidence,
            Warning: confidence < MinWinningMargin
                ? "No choice was clearly marked, or more than one was."
                : null);
    }

    /// <summary>Bubbles are grouped by ColumnIndex — each group is scored and picked
    /// independently, then reassembled in column order into one value string.
    /// Confidence is reported as the SMALLEST per-column win-margin, so a single ambiguous column
    /// drags the whole field's confidence down rather than averaging it away.</summary>
    private static FieldReadResult ReadMultiColumn(FormBlock block,
        List<(BubblePosition Bubble, double Fill)> samples)
    {
        // ColumnIndex sets the digit order, so the groups are sorted by key rather than kept in
        // the order the layout produced them.
        var columns = samples
            .GroupBy(s => s.Bubble.ColumnIndex)
            .OrderBy(g => g.Key)
            .ToList();

        var digits = new List<string>();
        // Starting at 1.0 means a block with no columns reports full confidence and an empty
        // value.
        double confidence = 1.0;
        bool anyUnreadable = false;
        foreach (var col in columns)
        {
            var (digit, colConfidence) = PickWinner(col.ToList());
            // "?" only keeps the column slots lined up; the value is discarded as soon as any
            // column is unreadable.
            digits.Add(digit ?? "?");
            // The field's confidence is the worst column's margin. Because a column can still win
            // with a low margin, this can fall below MinWinningMargin even when there is no
            // warning.
            confidence = System.Math.Min(confidence, colConfidence);
            if (digit == null) anyUnreadable = true;
        }

        string? value = anyUnreadable ? null : BuildValueString(block, digits);
        return new FieldReadResult(
            block.Id,
            block.HostFieldKey,
            Value: value,
            Confidence: confidence,
            Warning: anyUnreadable
                ? "One or more positions had no clear mark, or more than one mark, in this field."
                : null);
    }

    /// <summary>Assembles already-picked per-column digits back into one displayed string —
    /// three slash-separated pairs for a Date block, or the digits with a decimal point inserted
    /// DecimalPlaces from the right for a Numeric block. Only called when every column had a
    /// clear winner.</summary>
    private static string BuildValueString(FormBlock block, List<string> digits)
    {
        if (block.Type == BlockType.DateGrid)
            return $"{digits[0]}{digits[1]}/{digits[2]}{digits[3]}/{digits[4]}{digits[5]}";

        if (block.Type == BlockType.NumericDigitGrid && block.DecimalPlaces > 0)
        {
            // For example, five digits with 2 decimal places gives 3 whole digits, as in "123.45".
            int intDigits = digits.Count - block.DecimalPlaces;
            var whole = string.Concat(digits.Take(intDigits));
            var frac = string.Concat(digits.Skip(intDigits));
            return $"{whole}.{frac}";
        }

        return string.Concat(digits);
    }

    /// <summary>Picks the single best-filled bubble in a group (one ChoiceGrid row, or one
    /// column) and measures how much better it was than the runner-up.</summary>
    private static (string? Value, double Confidence) PickWinner(List<(BubblePosition Bubble, double Fill)> samples)
    {
        var ordered = samples.OrderByDescending(s => s.Fill).ToList();
        // An empty group yields no value and zero confidence.
        if (ordered.Count == 0) return (null, 0);

        if (ordered.Count == 1)
            return (ordered[0].Fill > 0.3 ? ordered[0].Bubble.Value : null, ordered[0].Fill);

        double top = ordered[0].Fill;
        double second = ordered[1].Fill;
        double margin = top - second;

        // A winner needs both a lead over the runner-up and at least 0.25 fill of its own, so two
        // faint bubbles can't win on margin alone. For example, fills of 0.6 and 0.5 give a margin
        // of 0.10, which is ambiguous.
        if (margin < MinWinningMargin || top < 0.25)
            return (null, margin);   // ambiguous or nothing really filled in

        return (ordered[0].Bubble.Value, margin);
    }

    /// <summary>Mean darkness of the photo pixels within a small square around (centerX,
    /// centerY) — 0 means pure white, 1 means pure black.</summary>
    private static double SampleDarkness(System.Drawing.Bitmap photo, double centerX, double centerY, double radiusPx)
    {
        // The window is clipped to the image, so bubbles mapped near the edge are sampled over
        // fewer pixels.
        int x0 = System.Math.Max(0, (int)(centerX - radiusPx));
        int x1 = System.Math.Min(photo.Width - 1, (int)(centerX + radiusPx));
        int y0 = System.Math.Max(0, (int)(centerY - radiusPx));
        int y1 = System.Math.Min(photo.Height - 1, (int)(centerY + radiusPx));
        // A window that lies entirely outside the image reads as white, which counts as unfilled.
        if (x0 > x1 || y0 > y1) return 0;

        long total = 0;
        int count = 0;
        for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                var c = photo.GetPixel(px, py);
                // Standard luma weights for converting RGB to grey.
                int luminance = (int)(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                total += luminance;
                count++;
            }
        if (count == 0) return 0;

        double meanLuminance = total / (double)count;
        return 1.0 - (meanLuminance / 255.0);   // invert: darker pixels = darker mark
    }
}
