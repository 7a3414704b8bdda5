/*
 * Turns a block's type and position into bubble centres in page millimetres, and estimates the
 * area each block type occupies. Grids stack one bubble per label down each column, 6 mm apart,
 * below a 5.5 mm band left for the block's caption. Choice blocks put one bubble per choice in a
 * single row. The renderer only scales these millimetre positions to pixels, so any layout change
 * here moves the printed bubbles directly.
 */
namespace BubbleSheetStudio.Rendering;

using BubbleSheetStudio.Models;

public static class BubbleLayoutCalculator
{
    public const double BubbleRadiusMm = 2.2;
    public const double BubbleSpacingMm = 6.0;
    public const double LabelHeightMm = 5.5;

    private static readonly string[] TenDigits = Enumerable.Range(0, 10).Select(d => d.ToString()).ToArray();
    private static readonly string[] TwentySixLetters = Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString()).ToArray();

    public static List<BubblePosition> CalculateBubbles(FormBlock block)
    {
        var bubbles = new List<BubblePosition>();
        // Bubbles start below the caption band: a block at Y = 20 puts its first row's top edge at
        // 25.5 and its centre at 27.7.
        double contentTopY = block.Y + LabelHeightMm;

        switch (block.Type)
        {
            case BlockType.NumericDigitGrid:
                // Numeric and letter grids share one routine and differ only in their row labels,
                // giving 10 or 26 rows per column.
                AddDigitColumns(bubbles, block, contentTopY, block.DigitCount, TenDigits);
                break;
            case BlockType.LetterGrid:
                AddDigitColumns(bubbles, block, contentTopY, block.DigitCount, TwentySixLetters);
                break;
            case BlockType.DateGrid:
                AddDateColumns(bubbles, block, contentTopY);
                break;
            case BlockType.ChoiceGrid:
                AddChoiceRow(bubbles, block, contentTopY);
                break;
            // Label blocks, and any type not listed, produce an empty list.
            case BlockType.Label:
                break;
        }

        return bubbles;
    }

    public static (double Width, double Height) CalculateFootprint(FormBlock block)
    {
        // Footprints are derived from the same spacing constants, not from the generated bubbles.
        // A 4-digit numeric grid measures 24 × 65.5 mm and a 4-column letter grid 24 × 161.5 mm; a
        // choice block with 3 choices is at least 43.2 mm wide and 17.5 mm tall.
        return block.Type switch
        {
            BlockType.Label => (block.Width, block.Height),
            BlockType.NumericDigitGrid => (block.DigitCount * BubbleSpacingMm, LabelHeightMm + 10 * BubbleSpacingMm),
            BlockType.LetterGrid => (block.DigitCount * BubbleSpacingMm, LabelHeightMm + 26 * BubbleSpacingMm),
            BlockType.DateGrid => (42.0, LabelHeightMm + 10 * BubbleSpacingMm),
            BlockType.ChoiceGrid => (Math.Max(block.Width, block.Choices.Count * BubbleSpacingMm * 2.4), LabelHeightMm + BubbleSpacingMm * 2.0),
            _ => (block.Width, block.Height),
        };
    }

    private static void AddDigitColumns(List<BubblePosition> bubbles, FormBlock block, double startY, int columnCount, string[] labels)
    {
        // A column count of zero or less still yields one column. Each bubble's left edge sits at
        // X + col × 6, so with X = 10 column 2 is centred at 24.2.
        for (int col = 0; col < Math.Max(1, columnCount); col++)
        {
            double cx = block.X + col * BubbleSpacingMm + BubbleRadiusMm;
            for (int row = 0; row < labels.Length; row++)
            {
                double cy = startY + row * BubbleSpacingMm + BubbleRadiusMm;
                bubbles.Add(new BubblePosition(block.Id, col, row, labels[row], cx, cy, BubbleRadiusMm));
            }
        }
    }

    private static void AddDateColumns(List<BubblePosition> bubbles, FormBlock block, double startY)
    {
        // Six columns (MMDDYY) with subgroup gaps between month, day, and year groups.
        for (int col = 0; col < 6; col++)
        {
            // An extra 3 mm offset for columns 2–3 and 6 mm for columns 4–5 separates the three
            // pairs. Column 5 is centred at X + 30 + 6 + 2.2 = X + 38.2, with its right edge at X
            // + 40.4, inside the fixed 42 mm footprint.
            double xOffset = col >= 4 ? BubbleSpacingMm : (col >= 2 ? BubbleSpacingMm / 2 : 0);
            double cx = block.X + col * BubbleSpacingMm + xOffset + BubbleRadiusMm;
            for (int row = 0; row < TenDigits.Length; row++)
            {
                double cy = startY + row * BubbleSpacingMm + BubbleRadiusMm;
                bubbles.Add(new BubblePosition(block.Id, col, row, TenDigits[row], cx, cy, BubbleRadiusMm));
            }
        }
    }

    private static void AddChoiceRow(List<BubblePosition> bubbles, FormBlock block, double startY)
    {
        for (int i = 0; i < block.Choices.Count; i++)
        {
            // Choices are 14.4 mm apart (2.4 bubble spacings), leaving room for the value text
            // drawn under each bubble; all of them share row index 0 and one centre Y.
            double cx = block.X + i * (BubbleSpacingMm * 2.4) + BubbleRadiusMm;
            bubbles.Add(new BubblePosition(block.Id, i, 0, block.Choices[i], cx, startY + BubbleRadiusMm, BubbleRadiusMm));
        }
    }
}
