// Plain stand-in for the FastReport engine (not served): report objects, bands and pages.
using System.Collections.ObjectModel;
using System.Drawing;
using FastReport.Format;

namespace FastReport
{
    /// <summary>Anything with a name that sits in a report.</summary>
    public abstract class Base
    {
        public string Name { get; set; } = "";
        public Base? Parent { get; internal set; }

        /// <summary>This object and everything it holds, depth first.</summary>
        internal virtual IEnumerable<Base> Descendants() { yield break; }

        internal Base ShallowCopy() => (Base)MemberwiseClone();
    }

    public abstract class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Visible { get; set; } = true;
        public bool Printable { get; set; } = true;

        public RectangleF Bounds
        {
            get => new(Left, Top, Width, Height);
            set { Left = value.X; Top = value.Y; Width = value.Width; Height = value.Height; }
        }
    }

    public abstract class ReportComponentBase : ComponentBase
    {
        public Border Border { get; set; } = new();
        public FillBase Fill { get; set; } = new SolidFill(Color.Transparent);
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public PrintOn PrintOn { get; set; } =
            PrintOn.FirstPage | PrintOn.LastPage | PrintOn.OddPages | PrintOn.EvenPages | PrintOn.SinglePage;
    }

    /// <summary>The objects a band holds; adding one makes the band its parent.</summary>
    public class ObjectCollection : Collection<Base>
    {
        private readonly Base _owner;
        internal ObjectCollection(Base owner) => _owner = owner;
        protected override void InsertItem(int index, Base item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    public class TextObject : ReportComponentBase
    {
        private Font? _font;
        public string Text { get; set; } = "";
        /// <summary>Arial 10 unless set.</summary>
        public Font Font { get => _font ??= new Font("Arial", 10); set => _font = value; }
        public Color TextColor { get; set; } = Color.Black;
        public HorzAlign HorzAlign { get; set; }
        public VertAlign VertAlign { get; set; }
        public bool WordWrap { get; set; } = true;
        /// <summary>When on, [Source.Column], [Total], [Page#] and [TotalPages#] in the text are filled in.</summary>
        public bool AllowExpressions { get; set; } = true;
        public System.Windows.Forms.Padding Padding { get; set; } = new(2, 0, 2, 0);
        public StringTrimming Trimming { get; set; } = StringTrimming.None;
        public bool RightToLeft { get; set; }
        public FormatBase? Format { get; set; }
        internal bool HasFont => _font is not null;
    }

    public class PictureObject : ReportComponentBase
    {
        public Image? Image { get; set; }
        public System.Windows.Forms.PictureBoxSizeMode SizeMode { get; set; } = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        /// <summary>"Source.Column" holding image bytes; read for each printed row.</summary>
        public string DataColumn { get; set; } = "";
    }

    public class ShapeObject : ReportComponentBase
    {
        public ShapeKind Shape { get; set; }
        /// <summary>Corner radius of a round rectangle; 0 picks a small default.</summary>
        public float Curve { get; set; }
        public ShapeObject() => Border.Lines = BorderLines.All;
    }

    /// <summary>A line from (Left, Top) to (Left + Width, Top + Height), drawn with the border's pen.</summary>
    public class LineObject : ReportComponentBase { }

    // ------------------------------------------------------------------------------- bands

    public abstract class BandBase : ReportComponentBase
    {
        protected BandBase() => Objects = new ObjectCollection(this);
        public ObjectCollection Objects { get; }
        /// <summary>Printed straight below this band.</summary>
        public ChildBand? Child { get; set; }

        internal override IEnumerable<Base> Descendants()
        {
            foreach (var o in Objects)
            {
                yield return o;
                foreach (var d in o.Descendants()) yield return d;
            }
            foreach (var b in LinkedBands())
            {
                yield return b;
                foreach (var d in b.Descendants()) yield return d;
            }
        }

        internal virtual IEnumerable<BandBase> LinkedBands()
        {
            if (Child is not null) yield return Child;
        }
    }

    public class ChildBand : BandBase
    {
        /// <summary>Repeats this band down to the bottom of the page.</summary>
        public bool FillUnusedSpace { get; set; }
    }

    public class ReportTitleBand : BandBase { }
    public class ReportSummaryBand : BandBase { }
    public class PageHeaderBand : BandBase { }
    public class PageFooterBand : BandBase { }
    public class DataFooterBand : BandBase { }
    public class GroupFooterBand : BandBase { }

    public class DataHeaderBand : BandBase
    {
        public bool RepeatOnEveryPage { get; set; }
    }

    /// <summary>Prints once for every row of its data source (or once with no source).</summary>
    public class DataBand : BandBase
    {
        private Data.DataSourceBase? _dataSource;
        public Data.DataSourceBase? DataSource
        {
            get => _dataSource;
            set { _dataSource = value; DataSourceName = value?.Name ?? ""; }
        }
        /// <summary>The source name read from a template; looked up among the registered data at Prepare.</summary>
        internal string DataSourceName { get; set; } = "";
        public DataHeaderBand? Header { get; set; }
        public DataFooterBand? Footer { get; set; }
        public string EvenStyle { get; set; } = "";

        internal override IEnumerable<BandBase> LinkedBands()
        {
            if (Header is not null) yield return Header;
            foreach (var b in base.LinkedBands()) yield return b;
            if (Footer is not null) yield return Footer;
        }
    }

    /// <summary>Starts a new group each time its condition's value changes over the rows of its data band.</summary>
    public class GroupHeaderBand : BandBase
    {
        public string Condition { get; set; } = "";
        public DataBand? Data { get; set; }
        public SortOrder SortOrder { get; set; } = SortOrder.Ascending;
        public DataHeaderBand? Header { get; set; }
        public DataFooterBand? Footer { get; set; }
        public GroupFooterBand? GroupFooter { get; set; }
        public bool KeepWithData { get; set; }

        internal override IEnumerable<BandBase> LinkedBands()
        {
            if (Header is not null) yield return Header;
            foreach (var b in base.LinkedBands()) yield return b;
            if (Data is not null) yield return Data;
            if (GroupFooter is not null) yield return GroupFooter;
            if (Footer is not null) yield return Footer;
        }
    }

    public class BandCollection : Collection<BandBase>
    {
        private readonly Base _owner;
        internal BandCollection(Base owner) => _owner = owner;
        protected override void InsertItem(int index, BandBase item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    // ------------------------------------------------------------------------------- pages

    public abstract class PageBase : ComponentBase { }

    public class ReportPage : PageBase
    {
        public ReportPage() => Bands = new BandCollection(this);
        /// <summary>Paper size and margins in millimetres.</summary>
        public float PaperWidth { get; set; } = 210;
        public float PaperHeight { get; set; } = 297;
        public float LeftMargin { get; set; } = 10;
        public float TopMargin { get; set; } = 10;
        public float RightMargin { get; set; } = 10;
        public float BottomMargin { get; set; } = 10;
        /// <summary>The page grows to hold every band: one continuous strip.</summary>
        public bool UnlimitedHeight { get; set; }
        public Watermark Watermark { get; set; } = new();
        public ReportTitleBand? ReportTitle { get; set; }
        public ReportSummaryBand? ReportSummary { get; set; }
        public PageHeaderBand? PageHeader { get; set; }
        public PageFooterBand? PageFooter { get; set; }
        /// <summary>The data and group bands, printed in order.</summary>
        public BandCollection Bands { get; }

        internal IEnumerable<BandBase> AllBands()
        {
            if (PageHeader is not null) yield return PageHeader;
            if (ReportTitle is not null) yield return ReportTitle;
            foreach (var b in Bands) yield return b;
            if (ReportSummary is not null) yield return ReportSummary;
            if (PageFooter is not null) yield return PageFooter;
        }

        internal override IEnumerable<Base> Descendants()
        {
            foreach (var b in AllBands())
            {
                yield return b;
                foreach (var d in b.Descendants()) yield return d;
            }
        }
    }

    public class PageCollection : Collection<PageBase>
    {
        private readonly Base? _owner;
        internal PageCollection(Base? owner = null) => _owner = owner;
        protected override void InsertItem(int index, PageBase item)
        {
            if (_owner is not null) item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }
}
