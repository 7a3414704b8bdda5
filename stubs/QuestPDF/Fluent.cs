// Plain stand-in for the QuestPDF layout engine (not served): the fluent descriptors that build pages, columns, rows, tables and text.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public interface ITableCellContainer : IContainer { }
}

namespace QuestPDF.Fluent
{
    internal static class Units
    {
        public static float ToPoints(this float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value,
        };
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginLeft, MarginTop, MarginRight, MarginBottom;
        internal TextStyle Style = TextStyle.Default;
        internal bool RightToLeft;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new(), ForegroundSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Size(float width, float height, Unit unit = Unit.Point) =>
            PageSize = new PageSize(width.ToPoints(unit), height.ToPoints(unit));

        public void Margin(float value, Unit unit = Unit.Point) => MarginLeft = MarginTop = MarginRight = MarginBottom = value.ToPoints(unit);
        public void MarginHorizontal(float value, Unit unit = Unit.Point) => MarginLeft = MarginRight = value.ToPoints(unit);
        public void MarginVertical(float value, Unit unit = Unit.Point) => MarginTop = MarginBottom = value.ToPoints(unit);

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
        public void DefaultTextStyle(TextStyle style) => Style = style;
        public void ContentFromRightToLeft() => RightToLeft = true;
        public void ContentFromLeftToRight() => RightToLeft = false;

        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
        public IContainer Foreground() => ForegroundSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = value.ToPoints(unit);
        public IContainer Item()
        {
            var item = new Container();
            Element.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();
        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = value.ToPoints(unit);
        public IContainer RelativeItem(float size = 1) => Add(ItemKind.Relative, size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(ItemKind.Constant, size.ToPoints(unit));
        public IContainer AutoItem() => Add(ItemKind.Auto, 0);

        private IContainer Add(ItemKind kind, float size)
        {
            var item = new Container();
            Element.Items.Add((kind, size, item));
            return item;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly TableElement Table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => Table = table;
        public void RelativeColumn(float size = 1) => Table.Columns.Add((true, size));
        public void ConstantColumn(float size, Unit unit = Unit.Point) => Table.Columns.Add((false, size.ToPoints(unit)));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;
        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;
        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            _cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Element));
        public void Header(Action<TableCellDescriptor> handler) => handler(new(Element.HeaderCells));
        public void Footer(Action<TableCellDescriptor> handler) => handler(new(Element.FooterCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
    }

    public class TextSpanDescriptor
    {
        internal readonly SpanModel Span;
        internal TextSpanDescriptor(SpanModel span) => Span = span;
    }

    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        internal readonly TextElement Element;
        internal TextBlockDescriptor(TextElement element) : base(element.Spans[0]) => Element = element;
        public TextBlockDescriptor AlignLeft() { Element.Align = 0; return this; }
        public TextBlockDescriptor AlignCenter() { Element.Align = 1; return this; }
        public TextBlockDescriptor AlignRight() { Element.Align = 2; return this; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement Element = new();
        public TextSpanDescriptor Span(string? text) => Add(text ?? "");
        public TextSpanDescriptor Line(string? text) => Add((text ?? "") + "\n");
        public TextSpanDescriptor CurrentPageNumber() => Add(TextElement.PageMark);
        public TextSpanDescriptor TotalPages() => Add(TextElement.TotalMark);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.Style = style(Element.Style);
        public void DefaultTextStyle(TextStyle style) => Element.Style = style;
        public void AlignLeft() => Element.Align = 0;
        public void AlignCenter() => Element.Align = 1;
        public void AlignRight() => Element.Align = 2;

        private TextSpanDescriptor Add(string text)
        {
            var span = new SpanModel { Text = text };
            Element.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public sealed class ImageDescriptor
    {
        internal ImageDescriptor() { }
        // The stand-in always keeps the image's proportions inside its slot.
        public ImageDescriptor FitArea() => this;
        public ImageDescriptor FitWidth() => this;
        public ImageDescriptor FitHeight() => this;
    }

    public sealed class LineDescriptor
    {
        private readonly RuleElement _rule;
        internal LineDescriptor(RuleElement rule) => _rule = rule;
        public LineDescriptor LineColor(Color color) { _rule.Color = color; return this; }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle s, float size) => s with { Size = size };
        public static TextStyle FontFamily(this TextStyle s, string family) => s with { Family = family };
        public static TextStyle FontColor(this TextStyle s, Color color) => s with { Color = color };
        public static TextStyle Bold(this TextStyle s) => s with { IsBold = true };
        public static TextStyle SemiBold(this TextStyle s) => s with { IsSemiBold = true };
        public static TextStyle Italic(this TextStyle s) => s with { IsItalic = true };
    }

    public static class TextSpanDescriptorExtensions
    {
        private static T Set<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor
        {
            d.Span.Style = f(d.Span.Style);
            return d;
        }

        public static T FontSize<T>(this T d, float size) where T : TextSpanDescriptor => Set(d, s => s.FontSize(size));
        public static T FontFamily<T>(this T d, string family) where T : TextSpanDescriptor => Set(d, s => s.FontFamily(family));
        public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor => Set(d, s => s.FontColor(color));
        public static T Bold<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s.Bold());
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s.SemiBold());
        public static T Italic<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s.Italic());
        public static T Style<T>(this T d, TextStyle style) where T : TextSpanDescriptor => Set(d, s => style.Over(s));
    }

    public static class ContainerExtensions
    {
        /// <summary>Sets a decoration on the slot itself and hands the same slot on, so a table cell stays a cell.</summary>
        private static T Set<T>(T container, Action<Container> set) where T : IContainer
        {
            set((Container)(IContainer)container);
            return container;
        }

        /// <summary>
        /// A second child given to the same slot silently replaces the first here, while QuestPDF
        /// throws when a container that already holds an element is given another.
        /// </summary>
        private static void Put(IContainer container, Element element) => ((Container)container).Child = element;

        public static T Padding<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer =>
            Set(c, n => { var p = v.ToPoints(u); n.PadLeft += p; n.PadTop += p; n.PadRight += p; n.PadBottom += p; });
        public static T PaddingHorizontal<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer =>
            Set(c, n => { n.PadLeft += v.ToPoints(u); n.PadRight += v.ToPoints(u); });
        public static T PaddingVertical<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer =>
            Set(c, n => { n.PadTop += v.ToPoints(u); n.PadBottom += v.ToPoints(u); });
        public static T PaddingTop<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.PadTop += v.ToPoints(u));
        public static T PaddingBottom<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.PadBottom += v.ToPoints(u));
        public static T PaddingLeft<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.PadLeft += v.ToPoints(u));
        public static T PaddingRight<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.PadRight += v.ToPoints(u));
        public static T Width<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.Width = v.ToPoints(u));
        public static T Height<T>(this T c, float v, Unit u = Unit.Point) where T : IContainer => Set(c, n => n.Height = v.ToPoints(u));
        /// <summary>
        /// Because every decoration lands on the one slot, the order of calls is lost: in QuestPDF,
        /// Padding before Background and Background before Padding give different results, but here
        /// both orders give the same result.
        /// </summary>
        public static T Background<T>(this T c, Color color) where T : IContainer => Set(c, n => n.Background = color);

        // Borders and rotation change no text: the stand-in keeps the slot and draws none.
        public static T Border<T>(this T c, float v) where T : IContainer => c;
        public static T BorderTop<T>(this T c, float v) where T : IContainer => c;
        public static T BorderBottom<T>(this T c, float v) where T : IContainer => c;
        public static T BorderLeft<T>(this T c, float v) where T : IContainer => c;
        public static T BorderRight<T>(this T c, float v) where T : IContainer => c;
        public static T BorderColor<T>(this T c, Color color) where T : IContainer => c;
        public static T Rotate<T>(this T c, float degrees) where T : IContainer => c;

        public static T AlignLeft<T>(this T c) where T : IContainer => Set(c, n => n.Align = 0);
        public static T AlignCenter<T>(this T c) where T : IContainer => Set(c, n => n.Align = 1);
        public static T AlignRight<T>(this T c) where T : IContainer => Set(c, n => n.Align = 2);
        /// <summary>
        /// Vertical alignment has no effect in this stub, whereas QuestPDF moves the content to the
        /// top, middle or bottom of the available space.
        /// </summary>
        public static T AlignTop<T>(this T c) where T : IContainer => c;
        public static T AlignMiddle<T>(this T c) where T : IContainer => c;
        public static T AlignBottom<T>(this T c) where T : IContainer => c;

        public static T ShowOnce<T>(this T c) where T : IContainer => Set(c, n => n.Once = Once.Show);
        public static T SkipOnce<T>(this T c) where T : IContainer => Set(c, n => n.Once = Once.Skip);
        public static T ShowEntire<T>(this T c) where T : IContainer => Set(c, n => n.Entire = true);
        public static T EnsureSpace<T>(this T c, float minHeight = 150) where T : IContainer => Set(c, n => n.Ensure = minHeight);

        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);
        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Put(c, d.Element);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Put(c, d.Element);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Put(c, d.Element);
        }

        public static TextBlockDescriptor Text(this IContainer c, string? text)
        {
            var element = new TextElement();
            element.Spans.Add(new SpanModel { Text = text ?? "" });
            Put(c, element);
            return new TextBlockDescriptor(element);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Put(c, d.Element);
        }

        public static ImageDescriptor Image(this IContainer c, byte[] data)
        {
            Put(c, new ImageElement { Data = Infrastructure.Image.FromBinaryData(data).Data });
            return new ImageDescriptor();
        }

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness, Unit u = Unit.Point)
        {
            var rule = new RuleElement { Thickness = thickness.ToPoints(u) };
            Put(c, rule);
            return new LineDescriptor(rule);
        }

        public static void PageBreak(this IContainer c) => Put(c, new PageBreakElement());

        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint span)
        {
            ((TableCell)c).Span = span;
            return c;
        }
    }
}
