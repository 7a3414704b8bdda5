// Plain stand-in for the FastReport engine (not served): lays the bands out over the registered data.
using System.Drawing;
using System.Text.RegularExpressions;
using FastReport.Data;
using FastReport.Utils;

namespace FastReport
{
    /// <summary>
    /// Prints each page's bands top to bottom: the page header, the report title, the data and
    /// group bands (once per row of their source), the summary, and the page footer at the bottom.
    /// Text objects get their [Source.Column], [Total], [Page#] and [TotalPages#] filled in.
    /// </summary>
    internal sealed class Engine
    {
        private const string TotalPagesMark = "\u0001TotalPages\u0001";
        private static readonly Regex Expression = new(@"\[([^\[\]]+)\]", RegexOptions.Compiled);

        private readonly Report _report;
        private readonly Dictionary<string, object> _rows = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<PreparedPage> _pages = new();
        private ReportPage _page = null!;
        private PreparedPage _current = null!;
        private float _y;
        private DataHeaderBand? _repeatHeader;

        public Engine(Report report) => _report = report;

        private float ContentWidth => (_page.PaperWidth - _page.LeftMargin - _page.RightMargin) * Units.Millimeters;
        private float ContentHeight => (_page.PaperHeight - _page.TopMargin - _page.BottomMargin) * Units.Millimeters;
        private float FooterHeight => _page.PageFooter is { Visible: true } f ? f.Height : 0;
        private float FreeBottom => ContentHeight - FooterHeight;

        public void Run()
        {
            foreach (var page in _report.Pages.OfType<ReportPage>())
            {
                if (!page.Visible) continue;
                _page = page;
                _rows.Clear();
                StartPage(first: true);
                PrintBand(page.ReportTitle);
                foreach (var band in page.Bands) PrintAny(band);
                PrintBand(page.ReportSummary);
                FinishPage();
            }
            // PrintOn and [TotalPages#] need the page count, so they are settled last.
            for (var i = 0; i < _pages.Count; i++)
            {
                var prepared = _pages[i];
                prepared.Items.RemoveAll(e => !PrintsOn(e.PrintOn, i + 1, _pages.Count));
                foreach (var (item, _) in prepared.Items)
                    if (item is TextObject t) t.Text = t.Text.Replace(TotalPagesMark, _pages.Count.ToString());
                _report.PreparedPages.Pages.Add(prepared);
            }
        }

        private static bool PrintsOn(PrintOn on, int number, int count) =>
            count == 1 ? on.HasFlag(PrintOn.SinglePage)
            : number == 1 ? on.HasFlag(PrintOn.FirstPage)
            : number == count ? on.HasFlag(PrintOn.LastPage)
            : on.HasFlag(number % 2 == 1 ? PrintOn.OddPages : PrintOn.EvenPages);

        // ------------------------------------------------------------------------ pages

        private void StartPage(bool first)
        {
            _current = new PreparedPage
            {
                Width = _page.PaperWidth * Units.Millimeters,
                Height = _page.PaperHeight * Units.Millimeters,
                Watermark = _page.Watermark,
            };
            _pages.Add(_current);
            _y = 0;
            if (_page.PageHeader is { } header
                && (!first || header.PrintOn.HasFlag(PrintOn.FirstPage) || header.PrintOn.HasFlag(PrintOn.SinglePage)))
                PrintBand(header, allowBreak: false);
            if (!first && _repeatHeader is { } repeat) PrintBand(repeat, allowBreak: false);
        }

        private void FinishPage()
        {
            if (_page.PageFooter is { Visible: true } footer)
            {
                var (items, height) = Layout(footer);
                var top = _page.UnlimitedHeight ? _y : ContentHeight - height;
                Emit(footer, items, top, height);
                _y = Math.Max(_y, top + height);
                ResetPrintedTotals(footer);
            }
            if (_page.UnlimitedHeight)
                _current.Height = _y + (_page.TopMargin + _page.BottomMargin) * Units.Millimeters;
        }

        private void NewPage()
        {
            FinishPage();
            StartPage(first: false);
        }

        // ------------------------------------------------------------------------ bands

        private void PrintAny(BandBase band)
        {
            switch (band)
            {
                case GroupHeaderBand group: PrintGroup(group); break;
                case DataBand data: PrintData(data); break;
                default: PrintBand(band); break;
            }
        }

        private DataSourceBase? SourceOf(DataBand band) =>
            band.DataSource ?? (string.IsNullOrEmpty(band.DataSourceName) ? null : _report.Dictionary.FindDataSource(band.DataSourceName));

        private void PrintData(DataBand band)
        {
            if (!band.Visible) return;
            var source = SourceOf(band);
            if (source is null)
            {
                PrintBand(band);
                return;
            }
            var rows = source.Rows;
            if (rows.Count == 0) return;
            StartData(band.Header);
            for (var i = 0; i < rows.Count; i++)
            {
                _rows[source.Name] = rows[i];
                PrintRow(band, i);
            }
            EndData(band.Footer);
        }

        private void StartData(DataHeaderBand? header)
        {
            PrintBand(header);
            if (header is { RepeatOnEveryPage: true }) _repeatHeader = header;
        }

        private void EndData(DataFooterBand? footer)
        {
            _repeatHeader = null;
            PrintBand(footer);
        }

        private void PrintRow(DataBand band, int index)
        {
            var even = index % 2 == 1 ? _report.Styles.Find(band.EvenStyle)?.Fill : null;
            PrintBand(band, fill: even);
        }

        private void PrintGroup(GroupHeaderBand group)
        {
            if (!group.Visible || group.Data is not { } data || SourceOf(data) is not { } source) return;
            IEnumerable<object> rows = source.Rows;
            object? Key(object row)
            {
                _rows[source.Name] = row;
                return Value(group.Condition.Trim('[', ']'));
            }
            if (group.SortOrder == SortOrder.Ascending) rows = rows.OrderBy(r => Key(r)?.ToString(), StringComparer.CurrentCulture).ToList();
            else if (group.SortOrder == SortOrder.Descending) rows = rows.OrderByDescending(r => Key(r)?.ToString(), StringComparer.CurrentCulture).ToList();
            var list = rows.ToList();
            if (list.Count == 0) return;

            StartData(group.Header);
            string? last = null;
            var index = 0;
            for (var i = 0; i < list.Count; i++)
            {
                var key = Key(list[i])?.ToString() ?? "";
                if (i == 0 || key != last)
                {
                    if (i > 0)
                    {
                        _rows[source.Name] = list[i - 1];
                        PrintBand(group.GroupFooter);
                        _rows[source.Name] = list[i];
                    }
                    PrintBand(group);
                    last = key;
                    index = 0;
                }
                PrintRow(data, index++);
            }
            PrintBand(group.GroupFooter);
            EndData(group.Footer);
        }

        /// <summary>Prints one band at the running position, then its child.</summary>
        private void PrintBand(BandBase? band, FillBase? fill = null, bool allowBreak = true)
        {
            if (band is null || !band.Visible) return;
            var (items, height) = Layout(band);
            if (allowBreak && !_page.UnlimitedHeight && _y + height > FreeBottom && _current.Items.Count > 0)
                NewPage();
            if (fill is SolidFill { Color.A: > 0 })
            {
                var back = new ShapeObject { Bounds = new RectangleF(0, 0, band.Width > 0 ? band.Width : ContentWidth, height), Fill = fill };
                back.Border.Lines = BorderLines.None;
                items.Insert(0, back);
            }
            Emit(band, items, _y, height);
            _y += height;

            foreach (var total in _report.Dictionary.Totals.Where(t => t.Evaluator == band))
                total.Add(Value(total.Expression.Trim('[', ']')));
            ResetPrintedTotals(band);

            if (band.Child is { } child)
            {
                if (child.FillUnusedSpace && !_page.UnlimitedHeight)
                {
                    // Repeat the empty row while it still fits above the page footer.
                    var (_, h) = Layout(child);
                    while (h > 0 && _y + h <= FreeBottom) PrintBand(child, allowBreak: false);
                }
                else PrintBand(child);
            }
        }

        private void ResetPrintedTotals(BandBase band)
        {
            foreach (var total in _report.Dictionary.Totals.Where(t => t.ResetAfterPrint && t.PrintOn == band))
                total.Reset();
        }

        private void Emit(BandBase band, List<ReportComponentBase> items, float top, float height)
        {
            var x = _page.LeftMargin * Units.Millimeters;
            var y = _page.TopMargin * Units.Millimeters + top;
            foreach (var item in items)
            {
                item.Left += x;
                item.Top += y;
                _current.Items.Add((item, item.PrintOn & band.PrintOn));
            }
        }

        /// <summary>
        /// Copies the band's visible objects with their expressions filled in and grown or shrunk
        /// to their text; objects below a grown one move down with it. Returns the band height.
        /// </summary>
        private (List<ReportComponentBase> Items, float Height) Layout(BandBase band)
        {
            var items = new List<(ReportComponentBase Copy, float OldBottom)>();
            foreach (var source in band.Objects.OfType<ReportComponentBase>())
            {
                if (!source.Visible || !source.Printable) continue;
                var copy = (ReportComponentBase)source.ShallowCopy();
                var oldBottom = copy.Top + copy.Height;
                switch (copy)
                {
                    case TextObject text:
                        if (text.AllowExpressions) text.Text = Fill(text.Text, text.Format);
                        if (text.CanGrow || text.CanShrink)
                        {
                            var needed = Measure(text);
                            if ((needed > text.Height && text.CanGrow) || (needed < text.Height && text.CanShrink))
                                text.Height = needed;
                        }
                        break;
                    case PictureObject picture when !string.IsNullOrEmpty(picture.DataColumn):
                        picture.Image = Value(picture.DataColumn) is byte[] { Length: > 0 } bytes ? ToImage(bytes) : null;
                        break;
                }
                items.Add((copy, oldBottom));
            }

            var ordered = items.OrderBy(i => i.Copy.Top).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                var (grown, oldBottom) = ordered[i];
                var delta = grown.Top + grown.Height - oldBottom;
                if (delta == 0) continue;
                for (var j = i + 1; j < ordered.Count; j++)
                {
                    var below = ordered[j].Copy;
                    var overlaps = below.Left < grown.Left + grown.Width && grown.Left < below.Left + below.Width;
                    if (overlaps && below.Top >= oldBottom) below.Top += delta;
                }
            }

            var designedBottom = items.Count == 0 ? 0 : items.Max(i => i.OldBottom);
            var bottom = items.Count == 0 ? 0 : items.Max(i => i.Copy.Top + i.Copy.Height);
            var height = band.Height;
            if ((bottom > designedBottom && band.CanGrow) || (bottom < designedBottom && band.CanShrink))
                height = Math.Max(0, band.Height + bottom - designedBottom);
            return (items.Select(i => i.Copy).ToList(), height);
        }

        private static Image ToImage(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }

        private static float Measure(TextObject text)
        {
            if (string.IsNullOrEmpty(text.Text)) return 0;
            var width = Math.Max(1, text.Width - text.Padding.Horizontal);
            using var format = Drawing.Format(text);
            var size = Drawing.Measure.MeasureString(text.Text, text.Font, new SizeF(width, 100000), format);
            return (float)Math.Ceiling(size.Height) + text.Padding.Vertical;
        }

        // ------------------------------------------------------------------------ expressions

        private string Fill(string text, Format.FormatBase? format) => Expression.Replace(text, match =>
        {
            var name = match.Groups[1].Value.Trim();
            if (name == "Page#") return _pages.Count.ToString();
            if (name == "TotalPages#") return TotalPagesMark;
            // In this stub, a bracketed name without a dot that names no total stays in the text
            // as written. So does a name whose part before the dot names no registered source.
            // FastReport instead evaluates any bracketed text as an expression, with functions,
            // operators and system variables.
            if (!name.Contains('.') && _report.Dictionary.Totals.FindByName(name) is null) return match.Value;
            if (name.Contains('.') && _report.Dictionary.FindDataSource(name[..name.IndexOf('.')]) is null) return match.Value;
            var value = Value(name);
            return value switch
            {
                null or DBNull or byte[] => "",
                _ when format is not null => format.Format(value),
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.CurrentCulture),
                _ => value.ToString() ?? "",
            };
        });

        /// <summary>The value of "Source.Column" on the source's current row (its first row when no band is on it), or of a total.</summary>
        private object? Value(string name)
        {
            var dot = name.IndexOf('.');
            if (dot < 0) return _report.Dictionary.Totals.FindByName(name)?.Value;
            var source = _report.Dictionary.FindDataSource(name[..dot]);
            if (source is null) return null;
            if (!_rows.TryGetValue(source.Name, out var row))
            {
                if (source.Rows.Count == 0) return null;
                row = source.Rows[0];
            }
            return source.GetValue(row, name[(dot + 1)..]);
        }
    }
}
