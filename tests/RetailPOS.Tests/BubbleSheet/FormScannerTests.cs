/*
 * Checks that FormScanner reads a page back from a synthetic photo. It calls the scanner's private
 * static methods by reflection: BuildTransform fits marker positions to a mm-to-pixel map,
 * EstimatePixelsPerMm scales the bubble tolerance, and ReadSingleRow or ReadMultiColumn decides
 * each block from fill samples. The photo is a pure function of design millimetres, perspective in
 * Tilted and affine in Turned. Filled bubbles are placed through that true function, but sampled
 * through the fitted transform, so a poor fit misses them.
 */
using System.Reflection;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Rendering;
using BubbleSheetStudio.Scanning;

namespace RetailPOS.Tests.BubbleSheet;

/// <summary>
/// A synthetic photographed page: the scanner's marker fit, bubble layout and bubble decision run as
/// FormScanner joins them. Only the pixel steps (FiducialDetector.Detect, SampleDarkness) are
/// replaced, as System.Drawing's Bitmap does not run off Windows: markers are given where the
/// photo shows them, and a bubble reads dark when its mapped centre lands on a filled bubble.
/// </summary>
public class FormScannerTests
{
    // Centres of the printed markers in design millimetres (6 mm margin; 11 mm top-left, 7 mm others).
    private static readonly (double X, double Y)[] Markers = [(11.5, 11.5), (200.5, 9.5), (9.5, 287.5), (200.5, 287.5)];

    /// <summary>
    /// DoNotWrapExceptions lets the scanner's own exception, such as the two-marker
    /// InvalidOperationException, reach Assert.Throws instead of arriving wrapped in a
    /// TargetInvocationException.
    /// </summary>
    private static T Call<T>(string name, params object?[] args) =>
        (T)typeof(FormScanner).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null)!;

    private static (FormDesign Design, Dictionary<string, FormBlock> Blocks) Design()
    {
        // Read skips the label, so results come out in the order blocks.Values gives: Liters,
        // Date, Plate, Fuel, which the assertions by position rely on.
        var blocks = new Dictionary<string, FormBlock>
        {
            ["Liters"] = new() { Type = BlockType.NumericDigitGrid, X = 20, Y = 30, DigitCount = 4, DecimalPlaces = 1, HostFieldKey = "Liters" },
            ["Date"] = new() { Type = BlockType.DateGrid, X = 60, Y = 30, HostFieldKey = "Date" },
            ["Plate"] = new() { Type = BlockType.LetterGrid, X = 120, Y = 30, DigitCount = 2, HostFieldKey = "Plate" },
            ["Fuel"] = new() { Type = BlockType.ChoiceGrid, X = 20, Y = 200, Choices = ["Petrol", "Diesel", "Gas"], HostFieldKey = "Fuel" },
        };
        var page = new FormPage { Blocks = [new FormBlock { Type = BlockType.Label, Label = "Shift", X = 20, Y = 20 }, .. blocks.Values] };
        return (new FormDesign { Pages = [page] }, blocks);
    }

    /// <summary>Reads every block as ScanPage does, with the photo's marker positions and filled bubbles given.</summary>
    private static List<FieldReadResult> Read(FormDesign design, DetectedFiducials markers,
        IEnumerable<(FormBlock Block, int Column, string Value)> marks, Func<double, double, (double X, double Y)> photo)
    {
        var transform = Call<ICoordinateTransform>("BuildTransform", design, markers);
        double pxPerMm = Call<double>("EstimatePixelsPerMm", transform);
        // Each mark finds its bubble by column and value; Single throws if a test names a bubble
        // that the layout does not produce.
        var dark = marks.Select(m => BubbleLayoutCalculator.CalculateBubbles(m.Block).Single(b => b.ColumnIndex == m.Column && b.Value == m.Value))
            .Select(b => photo(b.CenterXMm, b.CenterYMm)).ToList();
        var results = new List<FieldReadResult>();
        foreach (var block in design.Pages[0].Blocks.Where(b => b.Type != BlockType.Label))
        {
            var samples = BubbleLayoutCalculator.CalculateBubbles(block).Select(b =>
            {
                var (px, py) = transform.Transform(b.CenterXMm, b.CenterYMm);
                // A bubble reads as filled only when a dark centre lies within half its radius, in
                // pixels, on both axes; 0.85 and 0.08 stand for clearly dark and clearly blank.
                bool filled = dark.Any(d => Math.Abs(d.X - px) < b.RadiusMm * pxPerMm * 0.5 && Math.Abs(d.Y - py) < b.RadiusMm * pxPerMm * 0.5);
                return (Bubble: b, Fill: filled ? 0.85 : 0.08);
            }).ToList();
            // Choice grids are one row of options; digit, date and letter grids are decided per
            // column.
            results.Add(Call<FieldReadResult>(block.Type == BlockType.ChoiceGrid ? "ReadSingleRow" : "ReadMultiColumn", block, samples));
        }
        return results;
    }

    /// <summary>
    /// Character i marks column i, e.g. "KA" gives (Plate, 0, "K") and (Plate, 1, "A").
    /// </summary>
    private static IEnumerable<(FormBlock, int, string)> Fill(FormBlock block, string digits) =>
        digits.Select((c, i) => (block, i, c.ToString()));

    /// <summary>
    /// With bottomRight false the fourth marker is null, as if the photo did not show it.
    /// </summary>
    private static DetectedFiducials Seen(Func<double, double, (double X, double Y)> photo, bool bottomRight = true) =>
        new(photo(Markers[0].X, Markers[0].Y), photo(Markers[1].X, Markers[1].Y), photo(Markers[2].X, Markers[2].Y),
            bottomRight ? photo(Markers[3].X, Markers[3].Y) : null);

    // A tilted camera: perspective that an affine map cannot follow.
    private static (double X, double Y) Tilted(double x, double y)
    {
        // The denominator grows with x and y, which makes the map projective. For example, the
        // top-left marker (11.5, 11.5) gives d = 1.01495 and lands at about (445.2, 304.3).
        double d = 1 + 0.0009 * x + 0.0004 * y;
        return ((300 + 11.8 * x + 1.4 * y) / d, (180 - 1.1 * x + 12.3 * y) / d);
    }

    // A flat photo turned and scaled: affine.
    private static (double X, double Y) Turned(double x, double y) => (500 + 9.6 * x - 0.8 * y, 120 + 0.8 * x + 9.6 * y);

    [Fact]
    public void PhotographedPage_WithFourMarkers_ReadsBackTheFilledValues()
    {
        var (design, b) = Design();
        var marks = Fill(b["Liters"], "0475").Concat(Fill(b["Date"], "123125")).Concat(Fill(b["Plate"], "KA"))
            .Append((b["Fuel"], 1, "Diesel"));

        var results = Read(design, Seen(Tilted), marks, Tilted);

        // "0475" with one decimal place reads back as "047.5", keeping the leading zero, and
        // "123125" in the date grid reads as 12/31/25.
        Assert.Equal(["047.5", "12/31/25", "KA", "Diesel"], results.Select(r => r.Value));
        Assert.Equal(["Liters", "Date", "Plate", "Fuel"], results.Select(r => r.HostFieldKey));
        Assert.All(results, r => Assert.Null(r.Warning));
    }

    [Fact]
    public void ThreeMarkers_FallBackToTheAffineFit()
    {
        var (design, b) = Design();

        // Only Liters and Fuel are marked here, so only results[0] and results[3] are checked.
        var results = Read(design, Seen(Turned, bottomRight: false), Fill(b["Liters"], "1230").Append((b["Fuel"], 2, "Gas")), Turned);

        Assert.Equal("123.0", results[0].Value);
        Assert.Equal("Gas", results[3].Value);
    }

    [Fact]
    public void DoubleOrMissingMarks_AreReportedNotGuessed_AndTwoMarkersCannotPlaceThePage()
    {
        var (design, b) = Design();
        // Column 2 of Liters gets "3" as well as "7", and Fuel gets two choices. Date and Plate
        // get no marks at all, so every block is either doubled or empty.
        var marks = Fill(b["Liters"], "0475").Append((b["Liters"], 2, "3")).Append((b["Fuel"], 0, "Petrol")).Append((b["Fuel"], 1, "Diesel"));

        var results = Read(design, Seen(Tilted), marks, Tilted);

        Assert.All(results, r => { Assert.Null(r.Value); Assert.NotNull(r.Warning); });
        // With only two markers given, BuildTransform refuses to fit rather than guess the page's
        // placement.
        var twoMarkers = new DetectedFiducials(Tilted(11.5, 11.5), Tilted(200.5, 9.5), null, null);
        Assert.Throws<InvalidOperationException>(() => Call<ICoordinateTransform>("BuildTransform", design, twoMarkers));
    }
}
