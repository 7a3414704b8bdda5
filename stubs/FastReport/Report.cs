// Plain stand-in for the FastReport engine (not served): the report, its data registration and the .frx loader.
using System.Collections;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;
using FastReport.Data;

namespace FastReport
{
    public class Report : Base, IDisposable
    {
        public Report() => Pages = new PageCollection(this);

        public PageCollection Pages { get; }
        public Dictionary Dictionary { get; } = new();
        public StyleCollection Styles { get; } = new();
        /// <summary>Kept for callers; [TotalPages#] is always filled in once every page is laid out.</summary>
        public bool DoublePass { get; set; }
        public PreparedPages PreparedPages { get; } = new();

        /// <summary>Every page, band and object of the report.</summary>
        public List<Base> AllObjects
        {
            get
            {
                var all = new List<Base>();
                foreach (var page in Pages)
                {
                    all.Add(page);
                    all.AddRange(page.Descendants());
                }
                return all;
            }
        }

        public Base? FindObject(string name) => AllObjects.FirstOrDefault(o => o.Name == name);

        public void RegisterData(DataTable table, string name)
        {
            table.TableName = string.IsNullOrEmpty(table.TableName) ? name : table.TableName;
            Add(new TableDataSource(table) { Name = name });
        }

        /// <summary>Registers every table of the set under its own table name.</summary>
        public void RegisterData(DataSet data)
        {
            foreach (DataTable table in data.Tables) Add(new TableDataSource(table));
        }

        public void RegisterData(DataSet data, string name) => RegisterData(data);

        public void RegisterData(IEnumerable data, string name) => Add(new BusinessObjectDataSource(data, name));

        private void Add(DataSourceBase source)
        {
            Dictionary.DataSources.RemoveAll(d => string.Equals(d.Name, source.Name, StringComparison.OrdinalIgnoreCase));
            source.Parent = this;
            Dictionary.DataSources.Add(source);
        }

        public DataSourceBase GetDataSource(string alias) => Dictionary.FindDataSource(alias)!;

        /// <summary>Lays the pages out with the registered data into <see cref="PreparedPages"/>.</summary>
        public bool Prepare()
        {
            PreparedPages.Clear();
            foreach (var total in Dictionary.Totals) total.Reset();
            new Engine(this).Run();
            return PreparedPages.Count > 0;
        }

        public void Export(Export.ExportBase export, string fileName) => export.Export(this, fileName);

        /// <summary>
        /// Dispose does nothing in this stub, whereas FastReport's Report releases its pages,
        /// objects and prepared pages when disposed.
        /// </summary>
        public void Dispose() { }

        // --------------------------------------------------------------------------- .frx

        /// <summary>Reads a report template: pages, bands and objects with their attributes.</summary>
        public void Load(string fileName)
        {
            var root = XDocument.Load(fileName).Root ?? throw new InvalidDataException("The report file is empty.");
            Pages.Clear();
            // Only ReportPage elements under the root are read in this stub; other root elements,
            // such as the Dictionary section of an .frx with its connections, parameters and
            // totals, are skipped, whereas FastReport loads them into the report.
            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "ReportPage")
                {
                    var page = new ReportPage();
                    Apply(page, element);
                    foreach (var child in element.Elements())
                    {
                        switch (ReadBand(child))
                        {
                            case ReportTitleBand b: page.ReportTitle = b; break;
                            case ReportSummaryBand b: page.ReportSummary = b; break;
                            case PageHeaderBand b: page.PageHeader = b; break;
                            case PageFooterBand b: page.PageFooter = b; break;
                            case BandBase b: page.Bands.Add(b); break;
                        }
                    }
                    Pages.Add(page);
                }
            }
        }

        private static readonly Dictionary<string, Func<Base>> Known = new()
        {
            ["TextObject"] = () => new TextObject(), ["PictureObject"] = () => new PictureObject(),
            ["ShapeObject"] = () => new ShapeObject(), ["LineObject"] = () => new LineObject(),
            ["ReportTitleBand"] = () => new ReportTitleBand(), ["ReportSummaryBand"] = () => new ReportSummaryBand(),
            ["PageHeaderBand"] = () => new PageHeaderBand(), ["PageFooterBand"] = () => new PageFooterBand(),
            ["DataBand"] = () => new DataBand(), ["ChildBand"] = () => new ChildBand(),
            ["DataHeaderBand"] = () => new DataHeaderBand(), ["DataFooterBand"] = () => new DataFooterBand(),
            ["GroupHeaderBand"] = () => new GroupHeaderBand(), ["GroupFooterBand"] = () => new GroupFooterBand(),
        };

        private static Base? ReadBand(XElement element)
        {
            // Elements whose type is not in Known give null and are dropped with all their
            // children in this stub, so objects such as TableObject, BarcodeObject or
            // CheckBoxObject never appear, whereas FastReport creates objects of every type it has
            // registered.
            if (!Known.TryGetValue(element.Name.LocalName, out var make)) return null;
            var item = make();
            Apply(item, element);
            if (item is not BandBase band) return item;
            foreach (var child in element.Elements())
            {
                switch (ReadBand(child))
                {
                    case ChildBand c: band.Child = c; break;
                    case DataHeaderBand h when band is DataBand d: d.Header = h; break;
                    case DataHeaderBand h when band is GroupHeaderBand g: g.Header = h; break;
                    case DataFooterBand f when band is DataBand d: d.Footer = f; break;
                    case DataFooterBand f when band is GroupHeaderBand g: g.Footer = f; break;
                    case DataBand d when band is GroupHeaderBand g: g.Data = d; break;
                    case GroupFooterBand f when band is GroupHeaderBand g: g.GroupFooter = f; break;
                    case BandBase: break;
                    case Base o: band.Objects.Add(o); break;
                }
            }
            return band;
        }

        /// <summary>Sets each attribute on the property of that name; "Border.Lines" reaches into the border.</summary>
        private static void Apply(object target, XElement element)
        {
            foreach (var attribute in element.Attributes())
            {
                if (attribute.Name.LocalName == "DataSource" && target is DataBand band)
                {
                    band.DataSourceName = attribute.Value;
                    continue;
                }
                object? owner = target;
                var parts = attribute.Name.LocalName.Split('.');
                for (var i = 0; i < parts.Length - 1 && owner is not null; i++)
                    owner = owner.GetType().GetProperty(parts[i])?.GetValue(owner);
                var property = owner?.GetType().GetProperty(parts[^1]);
                if (property is null || !property.CanWrite) continue;
                var value = Convert(attribute.Value, property.PropertyType);
                if (value is not null) property.SetValue(owner, value);
            }
        }

        private static object? Convert(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return text;
            if (t == typeof(float)) return float.Parse(text, inv);
            if (t == typeof(double)) return double.Parse(text, inv);
            if (t == typeof(int)) return int.Parse(text, inv);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text.Replace('|', ','), ignoreCase: true);
            if (t == typeof(Color))
                return int.TryParse(text, NumberStyles.Integer, inv, out var argb) ? Color.FromArgb(argb) : ColorTranslator.FromHtml(text);
            if (t == typeof(System.Windows.Forms.Padding))
            {
                var n = text.Split(',').Select(s => int.Parse(s.Trim(), inv)).ToArray();
                return n.Length == 1 ? new System.Windows.Forms.Padding(n[0]) : new System.Windows.Forms.Padding(n[0], n[1], n[2], n[3]);
            }
            if (t == typeof(Font)) return ParseFont(text);
            if (t == typeof(FillBase)) return new SolidFill(ColorTranslator.FromHtml(text));
            return null;
        }

        /// <summary>"Arial, 9pt, style=Bold, Italic" → a font.</summary>
        private static Font ParseFont(string text)
        {
            var parts = text.Split(',').Select(p => p.Trim()).ToList();
            var size = 10f;
            var style = FontStyle.Regular;
            var inStyle = false;
            foreach (var part in parts.Skip(1))
            {
                if (part.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
                    size = float.Parse(part[..^2], CultureInfo.InvariantCulture);
                else if (part.StartsWith("style=", StringComparison.OrdinalIgnoreCase) || inStyle)
                {
                    inStyle = true;
                    style |= Enum.Parse<FontStyle>(part.StartsWith("style=", StringComparison.OrdinalIgnoreCase) ? part[6..] : part, true);
                }
            }
            return new Font(parts[0], size, style);
        }
    }

    /// <summary>The laid-out pages of a prepared report.</summary>
    public class PreparedPages
    {
        internal List<PreparedPage> Pages { get; } = new();
        public int Count => Pages.Count;
        internal void Clear() => Pages.Clear();
    }

    /// <summary>One laid-out page: its size in report units and its objects at page positions.</summary>
    internal sealed class PreparedPage
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public Watermark? Watermark { get; set; }
        public List<(ReportComponentBase Item, PrintOn PrintOn)> Items { get; } = new();
    }
}
