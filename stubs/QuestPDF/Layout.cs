// Plain stand-in for the QuestPDF layout engine (not served): the element tree the fluent calls build and its flow layout into lines of text, rules and images.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal abstract record Draw(float X, float Y);
internal sealed record TextDraw(float X, float Y, float W, string Text, TextStyle Style) : Draw(X, Y);
internal sealed record RuleDraw(float X, float Y, float W, float Thickness, string Color) : Draw(X, Y);
internal sealed record ImageDraw(float X, float Y, float W, float H, byte[] Data) : Draw(X, Y);
internal sealed record RectDraw(float X, float Y, float W, float H, string Color) : Draw(X, Y);

/// <summary>One unsplittable strip of a page, its draws placed relative to its top left.</summary>
internal sealed class Line
{
    public float Height;
    public List<Draw> Draws = new();
    public bool Break;
    public float Keep;
    public static Line Space(float h) => new() { Height = h };
}

/// <summary>Page is -1 in the content flow, else the page index for headers and footers.</summary>
internal sealed record LayoutContext(int Page, float? BoxHeight = null);

internal abstract class Element
{
    public abstract List<Line> Layout(LayoutContext ctx, float width, TextStyle style);

    internal static float Extent(List<Line> lines) =>
        lines.SelectMany(l => l.Draws).Select(Right).DefaultIfEmpty(0).Max();

    internal static float Right(Draw d) => d switch
    {
        TextDraw t => t.X + t.W,
        RuleDraw r => r.X + r.W,
        ImageDraw i => i.X + i.W,
        RectDraw r => r.X + r.W,
        _ => d.X,
    };

    /// <summary>Width of the text in the face the pages are drawn with; page marks count as two digits.</summary>
    internal static float TextWidth(string text, TextStyle style)
    {
        using var font = new SKFont(Fonts.Typeface(style.Heavy), style.FontSize);
        return font.MeasureText(text.Replace(TextElement.PageMark, "00").Replace(TextElement.TotalMark, "00"));
    }

    /// <summary>Joins lines into one strip: the draws keep their places, offset by x.</summary>
    internal static (List<Draw> Draws, float Height) Stack(List<Line> lines, float x)
    {
        var draws = new List<Draw>();
        float y = 0;
        foreach (var line in lines)
        {
            foreach (var d in line.Draws) draws.Add(d with { X = d.X + x, Y = d.Y + y });
            y += line.Height;
        }
        return (draws, y);
    }
}

internal enum Once { None, Show, Skip }

internal class Container : Element, IContainer
{
    public Element? Child;
    public float PadLeft, PadTop, PadRight, PadBottom;
    public float? Width, Height;
    public int Align; // 0 left, 1 centre, 2 right
    public Once Once;
    public bool Entire;
    public float Ensure;
    public string? Background;

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        if (Once == Once.Show && ctx.Page > 0) return new();
        if (Once == Once.Skip && ctx.Page <= 0) return new();

        var outer = Math.Min(Width ?? width, width);
        var inner = Math.Max(1, outer - PadLeft - PadRight);
        var childCtx = Height is null ? ctx : ctx with { BoxHeight = Height };
        var lines = Child?.Layout(childCtx, inner, style) ?? new();

        if (Align != 0 || PadLeft != 0)
        {
            foreach (var line in lines)
            {
                var extent = line.Draws.Select(Right).DefaultIfEmpty(0).Max();
                var shift = PadLeft + Align switch { 1 => (inner - extent) / 2, 2 => inner - extent, _ => 0 };
                line.Draws = line.Draws.Select(d => d with { X = d.X + shift }).ToList();
            }
        }
        if (lines.Count == 0 && PadTop + PadBottom == 0 && Height is null) return lines;
        if (PadTop > 0) lines.Insert(0, Line.Space(PadTop));
        if (PadBottom > 0) lines.Add(Line.Space(PadBottom));
        var total = lines.Sum(l => l.Height);
        if (Height is float h && total < h) { lines.Add(Line.Space(h - total)); total = h; }
        if (lines.Count == 0) return lines;
        if (Background is not null)
            lines[0].Draws.Insert(0, new RectDraw(0, 0, outer, total, Background));
        if (Ensure > 0) lines[0].Keep = Math.Max(lines[0].Keep, Ensure);
        if (Entire) lines[0].Keep = Math.Max(lines[0].Keep, total);
        return lines;
    }
}

internal sealed class ColumnElement : Element
{
    public readonly List<Container> Items = new();
    public float Spacing;

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        var lines = new List<Line>();
        foreach (var item in Items)
        {
            var block = item.Layout(ctx, width, style);
            if (block.Count == 0) continue;
            if (lines.Count > 0 && Spacing > 0) lines.Add(Line.Space(Spacing));
            lines.AddRange(block);
        }
        return lines;
    }
}

internal enum ItemKind { Relative, Constant, Auto }

internal sealed class RowElement : Element
{
    public readonly List<(ItemKind Kind, float Size, Container Item)> Items = new();
    public float Spacing;

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        var widths = new float[Items.Count];
        float fixedTotal = Spacing * Math.Max(0, Items.Count - 1), relative = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (kind, size, item) = Items[i];
            if (kind == ItemKind.Constant) widths[i] = size;
            else if (kind == ItemKind.Auto) widths[i] = Extent(item.Layout(ctx, 100_000, style));
            else relative += size;
            if (kind != ItemKind.Relative) fixedTotal += widths[i];
        }
        var left = Math.Max(0, width - fixedTotal);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == ItemKind.Relative) widths[i] = relative == 0 ? 0 : left * Items[i].Size / relative;

        var row = new Line();
        float x = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (draws, height) = Stack(Items[i].Item.Layout(ctx, Math.Max(1, widths[i]), style), x);
            row.Draws.AddRange(draws);
            row.Height = Math.Max(row.Height, height);
            x += widths[i] + Spacing;
        }
        return row.Draws.Count == 0 && row.Height == 0 ? new() : new() { row };
    }
}

internal sealed class TableCell : Container, ITableCellContainer
{
    public uint Span = 1;
}

internal sealed class TableElement : Element
{
    public readonly List<(bool Relative, float Size)> Columns = new();
    public readonly List<TableCell> HeaderCells = new();
    public readonly List<TableCell> Cells = new();
    public readonly List<TableCell> FooterCells = new();

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        var n = Math.Max(1, Columns.Count);
        var x = new float[n + 1];
        var fixedTotal = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        var relative = Columns.Where(c => c.Relative).Sum(c => c.Size);
        var left = Math.Max(0, width - fixedTotal);
        for (int i = 0; i < n; i++)
        {
            var w = Columns.Count == 0 ? width
                : Columns[i].Relative ? (relative == 0 ? 0 : left * Columns[i].Size / relative) : Columns[i].Size;
            x[i + 1] = x[i] + w;
        }

        var lines = new List<Line>();
        foreach (var cells in new[] { HeaderCells, Cells, FooterCells })
        {
            Line? row = null;
            int col = 0;
            foreach (var cell in cells)
            {
                var span = (int)Math.Clamp(cell.Span, 1, n);
                if (row is null || col + span > n)
                {
                    if (row is not null) lines.Add(row);
                    row = new Line();
                    col = 0;
                }
                var (draws, height) = Stack(cell.Layout(ctx, Math.Max(1, x[col + span] - x[col]), style), x[col]);
                row.Draws.AddRange(draws);
                row.Height = Math.Max(row.Height, height);
                col += span;
            }
            if (row is not null) lines.Add(row);
        }
        return lines;
    }
}

internal sealed class SpanModel
{
    public string Text = "";
    public TextStyle Style = TextStyle.Default;
}

internal sealed class TextElement : Element
{
    /// <summary>Marks standing for the page number and the page count, filled in when drawn.</summary>
    public const string PageMark = "\u0001", TotalMark = "\u0002";
    public readonly List<SpanModel> Spans = new();
    public TextStyle Style = TextStyle.Default;
    public int Align;

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        var block = Style.Over(style);
        var lines = new List<Line>();
        var current = new List<(string Word, TextStyle Style)>();
        float used = 0;

        void Flush()
        {
            // In this stub the line height is a fixed 1.25 times the largest font size on the
            // line; QuestPDF measures line height from the font's own metrics.
            var line = new Line { Height = block.FontSize * 1.25f };
            float x = 0;
            foreach (var group in Merge(current))
            {
                var w = TextWidth(group.Text, group.Style);
                if (group.Text.Trim().Length > 0) line.Draws.Add(new TextDraw(x, 0, w, group.Text, group.Style));
                line.Height = Math.Max(line.Height, group.Style.FontSize * 1.25f);
                x += w;
            }
            lines.Add(line);
            current.Clear();
            used = 0;
        }

        foreach (var span in Spans)
        {
            var st = span.Style.Over(block);
            var paragraphs = span.Text.Replace("\r\n", "\n").Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) Flush();
                foreach (var word in Words(paragraphs[p]))
                {
                    var w = TextWidth(word, st);
                    if (used > 0 && used + w > width && word.Trim().Length > 0) Flush();
                    if (used == 0 && word.Trim().Length == 0 && lines.Count > 0 && current.Count == 0) continue;
                    current.Add((word, st));
                    used += w;
                }
            }
        }
        if (current.Count > 0 || lines.Count == 0) Flush();

        if (Align != 0)
            foreach (var line in lines)
            {
                var shift = width - line.Draws.Select(Right).DefaultIfEmpty(0).Max();
                if (Align == 1) shift /= 2;
                line.Draws = line.Draws.Select(d => d with { X = d.X + shift }).ToList();
            }
        return lines;
    }

    private static IEnumerable<string> Words(string text)
    {
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
            if (i == text.Length || (text[i] == ' ') != (text[i - 1] == ' '))
            {
                yield return text[start..i];
                start = i;
            }
    }

    private static IEnumerable<(string Text, TextStyle Style)> Merge(List<(string Word, TextStyle Style)> words)
    {
        int i = 0;
        while (i < words.Count)
        {
            var st = words[i].Style;
            var text = "";
            while (i < words.Count && words[i].Style == st) text += words[i++].Word;
            yield return (text, st);
        }
    }
}

internal sealed class ImageElement : Element
{
    public byte[] Data = Array.Empty<byte>();

    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style)
    {
        var info = SKBitmap.DecodeBounds(Data);
        // With no box height this stub makes an image at most 120 points high and narrows it to
        // keep its proportions; QuestPDF's image element by default scales the image to fill the
        // available width.
        var h = ctx.BoxHeight ?? Math.Min(info.Height * 0.75f, 120);
        var w = info.Height > 0 ? Math.Min(width, h * info.Width / info.Height) : width;
        if (w < width && info.Width > 0) h = w * info.Height / info.Width;
        return new() { new Line { Height = h, Draws = { new ImageDraw(0, 0, w, h, Data) } } };
    }
}

internal sealed class RuleElement : Element
{
    public float Thickness = 1;
    public string Color = "#000000";

    /// <summary>
    /// In this stub each rule takes its thickness plus 2 points above and 2 below, and the rule is
    /// drawn in the middle of that strip; QuestPDF's horizontal line takes only its thickness.
    /// </summary>
    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style) =>
        new() { new Line { Height = Thickness + 4, Draws = { new RuleDraw(0, 2 + Thickness / 2, width, Thickness, Color) } } };
}

internal sealed class PageBreakElement : Element
{
    public override List<Line> Layout(LayoutContext ctx, float width, TextStyle style) =>
        new() { new Line { Break = true } };
}
