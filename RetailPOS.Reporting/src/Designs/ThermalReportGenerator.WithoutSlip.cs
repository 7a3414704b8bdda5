/*
 * Builds an in-memory FastReport receipt for a thermal printer from design settings, an invoice
 * header, item lines, a language choice, optional logo bytes and an optional QR payload. Build
 * clamps the margin and text scale, derives the printable width, and creates a LayoutContext that
 * every helper shares for width, scale, language, fonts and the band-name counter. It registers a
 * one-row "Once" table so each data band bound to it prints a single time. It then stacks the
 * header, column-head, item, totals, optional QR and footer bands on one unlimited-height page.
 * The Text, Rule and Row helpers each return the next vertical offset, so positions depend on the
 * order of calls.
 */
using System.Runtime.CompilerServices;
using RetailPOS.Domain.Branding;
using System.Data;
using System.Drawing;
using FastReport;
using FastReport.Data;
using FastReport.Utils;
using QRCoder;
using RetailPOS.Reporting.Templates;

// FastReport's thermal report builder keeps a long flow of small object/layout
// steps together so logo, text, table, QR, and bilingual rows stay deterministic.
namespace RetailPOS.Reporting.Designs;

public static class ThermalReportGenerator
{
    /// <summary>
    /// Returns the report definition without preparing or exporting it. Sections are added to
    /// page.Bands in the order they print, and a section whose flag is off or whose value is blank
    /// adds no objects and takes no height.
    /// </summary>
    public static Report Build(
        ThermalDesign design,
        ThermalInvoiceHeaderDto h,
        IReadOnlyList<ThermalInvoiceLineDto> lines,
        ThermalLanguage language,
        byte[]? logoBytes,
        string? qrPayload)
    {
        var paperWidth = design.EffectivePaperWidthMm;
        // Margin is held to 0–8 mm and text scale to 0.7–1.6, so out-of-range design values cannot
        // collapse or overflow the layout.
        var margin = (float)Math.Clamp(design.MarginMm, 0d, 8d);
        var scale = (float)Math.Clamp(design.TextScale, 0.7, 1.6);
        // Printable width in report units. For example, 80 mm paper with a 3 mm margin gives 74
        // mm, which is then converted with Units.Millimeters.
        var width = (float)((paperWidth - margin * 2f) * Units.Millimeters);
        // The narrow flag is true only when the effective paper width is exactly 58; Row uses it
        // to change column shares.
        var context = new LayoutContext(design, language, width, scale, paperWidth == 58);
        var report = new Report();
        // One dummy row is all the data there is. Every band from NewDataBand is bound to this
        // source, so FastReport prints each band once.
        var once = new DataTable("Once");
        once.Columns.Add("X", typeof(string));
        once.Rows.Add("");
        report.RegisterData(once, "Once");
        // The registered source is enabled so that the bands bound to it get its row.
        report.GetDataSource("Once").Enabled = true;

        // PaperHeight is nominal. With UnlimitedHeight the page grows to fit however many bands
        // and lines are printed.
        var page = new ReportPage
        {
            Name = "Page1",
            PaperWidth = paperWidth,
            PaperHeight = 297f,
            UnlimitedHeight = true,
            LeftMargin = margin,
            RightMargin = margin,
            TopMargin = margin,
            BottomMargin = margin
        };
        report.Pages.Add(page);

        var header = context.NewDataBand("HeaderBand", report);
        // The running vertical offset inside the header band. Each helper call below returns the
        // offset just past what it added.
        var top = 0f;
        if (design.ShowLogo && logoBytes is { Length: > 0 })
        {
            // The logo height is clamped to 20–200, and its box is 1.6 times as wide, capped at
            // the content width. For example, a height of 100 on a 280-wide page gives a 160-wide
            // box at left (280-160)/2 = 60.
            var logoHeight = (float)Math.Clamp(design.LogoHeightPx, 20d, 200d);
            var logoWidth = Math.Min(context.Width, logoHeight * 1.6f);
            header.Objects.Add(ImageObject("picLogo", (context.Width - logoWidth) / 2f, top, logoWidth, logoHeight, logoBytes));
            top += logoHeight + 4f;
        }

        // Only the business name uses the language-wide RTL decision. The other header texts
        // switch to RTL only when their own text contains right-to-left characters.
        var rtlHeader = context.Language is ThermalLanguage.Arabic or ThermalLanguage.Urdu;
        top = context.Text(header, "txtBusinessName", h.BusinessName, (float)design.BusinessNameSizePt, true, top, rtlHeader && ReadableRtlText(h.BusinessName));
        if (design.ShowSecondaryName)
            top = context.Text(header, "txtBusinessName2", h.BusinessNameSecondary, 9f, true, top);
        if (design.ShowAddress)
            top = context.Text(header, "txtAddress", h.Address, 8f, true, top, ReadableRtlText(h.Address));
        if (design.ShowPhone)
            top = context.Text(header, "txtPhone", h.Phone, 8f, true, top);
        if (!string.IsNullOrWhiteSpace(design.ExtraHeaderLine))
            top = context.Text(header, "txtExtraHeader", design.ExtraHeaderLine, 8f, false, top, ReadableRtlText(design.ExtraHeaderLine));
        // Arabic prints VAT and C.R. rows. Every other language also prints an NTN row. Row skips
        // any blank value, so missing IDs leave no gap.
        if (design.ShowTaxId)
        {
            top += 2f;
            if (context.Language == ThermalLanguage.Arabic)
            {
                top = context.Row(header, "Vat", "VAT No.", "الرقم الضريبي", h.SellerVat, top);
                top = context.Row(header, "Cr", "C.R. No.", "السجل التجاري", h.SellerCrn, top);
            }
            else
            {
                var vatLabel = context.Language == ThermalLanguage.Urdu ? "ٹیکس نمبر" : "VAT No.";
                top = context.Row(header, "Vat", "VAT No.", vatLabel, h.SellerVat, top);
                top = context.Row(header, "Cr", "C.R. No.", "سی آر نمبر", h.SellerCrn, top);
                // TaxIdValue returns "" when no NTN marker is present, and Row then drops the NTN
                // row.
                var ntnLine = TaxIdValue(h.TaxIdLine);
                top = context.Row(header, "Ntn", "NTN", "این ٹی این", ntnLine, top);
            }
        }
        // A title block is framed by bold double rules and needs the flag plus at least one
        // non-blank title. Otherwise a single dashed rule separates the header.
        if (design.ShowTitle && (!string.IsNullOrWhiteSpace(h.InvoiceTitleEn) || !string.IsNullOrWhiteSpace(h.InvoiceTitleAr)))
        {
            top = context.Rule(header, "divTitleTop", top, true);
            if (context.Language == ThermalLanguage.Arabic)
                top = context.Text(header, "txtTitleAr", h.InvoiceTitleAr, 12f, true, top, rtl: true);
            // In Arabic the English title sits under the Arabic one at 9 pt. Other languages show
            // only the English title at 11 pt.
            top = context.Text(header, "txtTitleEn", h.InvoiceTitleEn, context.Language == ThermalLanguage.Arabic ? 9 : 11, true, top);
            top = context.Rule(header, "divTitleBottom", top, true);
        }
        else
        {
            top = context.Rule(header, "divHeader", top);
        }

        if (design.ShowInvoiceNo)
            top = context.Row(header, "InvoiceNo", "Invoice No.", Ui(context.Language, "رقم الفاتورة", "انوائس نمبر"), h.InvoiceNo, top);
        if (design.ShowDate)
            top = context.Row(header, "Date", "Date", Ui(context.Language, "التاريخ", "تاریخ"), h.InvoiceDateDisplay, top);
        if (design.ShowCustomer)
            top = context.Row(header, "Customer", "Customer", Ui(context.Language, "العميل", "کسٹمر"), h.CustomerName, top, rtl: ReadableRtlText(h.CustomerName));
        top = context.Rule(header, "divItemsTop", top);
        // The band height is the final offset, so the band ends right after its last object.
        header.Height = top;
        page.Bands.Add(header);

        var headers = context.NewDataBand("ItemsHeadBand", report);
        var itemsTwoLine = design.ItemsStyle == ThermalItemsStyle.TwoLine;
        // Arabic column heads stack the Arabic and English captions on two lines, because the
        // four-argument Ui joins them with a newline. This needs 30 units instead of 16.
        var headerHeight = context.Language == ThermalLanguage.Arabic ? 30f : 16f;
        if (itemsTwoLine)
        {
            // In the two-line items style the head has just two halves, item and total. Their
            // sides swap when the layout is right-to-left, matching AddItemRow.
            var half = context.Width / 2f;
            headers.Objects.Add(context.Text(
                "txtColItem",
                context.Rtl ? half : 0f,
                0f,
                half,
                headerHeight,
                Ui("Item", "الصنف", "تفصیل", context),
                7.5f,
                true,
                context.ItemAlign,
                rtl: context.Language == ThermalLanguage.Urdu));
            headers.Objects.Add(context.Text(
                "txtColTotal",
                context.Rtl ? 0f : half,
                0f,
                half,
                headerHeight,
                Ui("Total", "المجموع", "کل", context),
                7.5f,
                true,
                context.Rtl ? HorzAlign.Left : HorzAlign.Right,
                rtl: context.Language == ThermalLanguage.Urdu));
        }
        else
        {
            // Heads reuse the same Columns() geometry as the item cells, so the captions line up
            // above the values.
            foreach (var column in context.Columns())
            {
                var label = context.Text(
                    "txtCol" + column.Key,
                    column.Left,
                    0f,
                    column.Width,
                    headerHeight,
                    Ui(column.En, column.Ar, column.Ur, context),
                    7.5f,
                    bold: true,
                    column.Key == "Item" ? context.ItemAlign : HorzAlign.Center,
                    rtl: context.Language == ThermalLanguage.Urdu);
                headers.Objects.Add(label);
            }
        }

        // Leaves a 1-unit gap below the captions. The rule then adds its fixed 11 units.
        var headerBottom = headerHeight + 1f;
        headerBottom = context.Rule(headers, "divItemsHead", headerBottom);
        headers.Height = headerBottom;
        page.Bands.Add(headers);

        // With no lines, no items band is created, and the totals follow the column heads
        // directly.
        if (lines.Count > 0)
        {
            var linesBand = context.NewDataBand("LinesBand", report);
            page.Bands.Add(linesBand);
            BandBase previous = linesBand;
            for (var index = 0; index < lines.Count; index++)
            {
                // The first line goes on a data band so it prints once with the "Once" row. Each
                // later line gets a ChildBand that is not added to page.Bands and is reached only
                // through the Child chain.
                BandBase row = index == 0 ? linesBand : context.NewChildBand("LineRow" + index, context.Width);
                AddItemRow(context, row, lines[index], index);
                if (index == 0) continue;
                // The cast holds because every row after index 0 was created by NewChildBand.
                // Linking each child to the previous row keeps the lines printing in order.
                previous.Child = (ChildBand)row;
                previous = row;
            }
        }

        var totals = context.NewDataBand("TotalsBand", report);
        var bottom = context.Rule(totals, "divTotalsTop", 0f);
        // Discount shows only for a non-zero parsed amount. Tax also shows whenever a seller VAT
        // number exists, even at zero.
        var showDiscount = HasAmount(h.DiscountDisplay);
        var showTax = HasAmount(h.TaxDisplay) || !string.IsNullOrWhiteSpace(h.SellerVat);
        if (design.ShowSubTotal)
        {
            if (context.Language == ThermalLanguage.Arabic && !string.IsNullOrWhiteSpace(h.SellerVat))
            {
                // Saudi VAT layouts: taxable/before-VAT row before the VAT row.
                bottom = context.Row(totals, "Taxable", "Before VAT", "الإجمالي قبل الضريبة", h.TaxableDisplay, bottom);
            }
            else
            {
                // In English, SubTotal passes an empty Arabic label that the English layout
                // ignores.
                bottom = context.Row(totals, "SubTotal", "Sub Total", Ui(context.Language, "المجموع", "ذیلی ٹوٹل"), h.SubTotalDisplay, bottom);
            }
        }
        if (design.ShowDiscount && showDiscount)
            bottom = context.Row(totals, "Discount", "Discount", Ui(context.Language, "الخصم", "رعایت"), h.DiscountDisplay, bottom);
        if (design.ShowVat && showTax)
        {
            // Falls back to built-in labels when the header provides none. Urdu always uses its
            // own tax label.
            var taxEn = string.IsNullOrWhiteSpace(h.VatLabelEn) ? "VAT" : h.VatLabelEn!;
            var taxAr = context.Language == ThermalLanguage.Urdu
                ? "ٹیکس"
                : string.IsNullOrWhiteSpace(h.VatLabelAr) ? "ضريبة القيمة المضافة" : h.VatLabelAr!;
            bottom = context.Row(totals, "Vat", taxEn, taxAr, h.TaxDisplay, bottom);
        }

        bottom = context.Rule(totals, "divGrandTop", bottom, bold: true);
        // The grand total value is sized from the design, clamped to 8–24 pt, with a 10 pt label.
        // It is never forced right-to-left, so an amount string keeps its left-to-right shape.
        bottom = context.Row(
            totals,
            "Grand",
            context.Language == ThermalLanguage.English ? "NET TOTAL" : "TOTAL",
            Ui(context.Language, "الإجمالي", "کل رقم"),
            h.NetTotalDisplay,
            bottom,
            (float)Math.Clamp(design.GrandTotalSizePt, 8d, 24d),
            10f,
            false);
        bottom = context.Rule(totals, "divGrandBottom", bottom, true);
        // When the paid amount is enabled, the payment mode is folded into its label. When only
        // the mode is enabled, it prints as a row of its own.
        if (design.ShowPaymentMode || design.ShowPaid)
        {
            var paidLabelEn = design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentMode)
                ? $"Paid ({h.PaymentMode})"
                : "Paid";
            // For English the secondary label is "", and the English Row layout does not read it.
            var paidLabelAr = context.Language switch
            {
                ThermalLanguage.Arabic => design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentModeAr)
                    ? h.PaymentModeAr!
                    : "المدفوع",
                ThermalLanguage.Urdu => design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentMode)
                    ? $"ادائیگی ({h.PaymentMode})"
                    : "ادائیگی",
                _ => ""
            };
            if (design.ShowPaid)
                bottom = context.Row(totals, "Paid", paidLabelEn, paidLabelAr, h.AmountPaidDisplay, bottom);
            else
                bottom = context.Row(totals, "PayMode", "Payment", Ui(context.Language, "طريقة الدفع", "ادائیگی"), h.PaymentMode, bottom);
        }
        // Change prints only when it parses to a non-zero amount, so "0.00" is suppressed.
        if (design.ShowChange && HasAmount(h.ChangeDisplay))
            bottom = context.Row(totals, "Change", "Change", Ui(context.Language, "المتبقي", "بقایا"), h.ChangeDisplay, bottom);
        // Adds 4 units of padding below the last totals row.
        totals.Height = bottom + 4f;
        page.Bands.Add(totals);

        if (design.ShowQr && !string.IsNullOrWhiteSpace(qrPayload))
        {
            var qrBand = context.NewDataBand("QrBand", report);
            // The QR side is clamped to 60 at least and to the smaller of 220 or the content width
            // at most. For example, a requested 300 on a 280-wide page becomes 220 and is centred
            // at left 30.
            var qrSize = (float)Math.Clamp(design.QrSizePx, 60d, (double)Math.Min(220f, context.Width));
            // The payload is rendered to PNG bytes and then decoded through the same path as the
            // logo.
            qrBand.Objects.Add(ImageObject("picQr", (context.Width - qrSize) / 2f, 4f, qrSize, qrSize, QrPng(qrPayload)));
            var captionTop = qrSize + 8f;
            if (design.ShowQrCaption)
            {
                if (context.Language == ThermalLanguage.Arabic)
                {
                    // Arabic uses fixed bilingual captions. Other languages print the header's own
                    // caption, switching to RTL only if that text contains RTL characters.
                    captionTop = context.Text(qrBand, "txtQrCaptionAr", "امسح الرمز للتحقق من الفاتورة", 7.5f, true, captionTop, rtl: true);
                    captionTop = context.Text(qrBand, "txtQrCaptionEn", "Scan to verify this invoice", 7f, true, captionTop);
                }
                else
                {
                    captionTop = context.Text(qrBand, "txtQrCaption", h.QrCaption, 7.5f, true, captionTop, ReadableRtlText(h.QrCaption));
                }
            }
            // captionTop starts 4 units below the image, because the image sits at top 4 and the
            // first caption is placed at qrSize + 8. The band then adds 4 units of padding.
            qrBand.Height = captionTop + 4f;
            page.Bands.Add(qrBand);
        }

        var footer = context.NewDataBand("FooterBand", report);
        var footerTop = context.Rule(footer, "divFooter", 0f);
        if (design.ShowFooterText)
            footerTop = context.Text(footer, "txtFooterText", h.FooterText, 8f, true, footerTop, ReadableRtlText(h.FooterText));
        if (!string.IsNullOrWhiteSpace(design.ExtraFooterLine))
            footerTop = context.Text(footer, "txtExtraFooter", design.ExtraFooterLine, 8f, false, footerTop, ReadableRtlText(design.ExtraFooterLine));
        // The software line is pushed 2 units lower than the running offset to separate it from
        // the footer text.
        if (design.ShowSoftwareLine)
            footerTop = context.Text(footer, "txtSoftware", AppBrand.SoftwareFooter, 7f, false, footerTop + 2f);
        footer.Height = footerTop + 2f;
        page.Bands.Add(footer);

        return report;
    }

    /// <summary>
    /// Geometry of one item column. Key selects the line value and alignment, En/Ar/Ur are the head
    /// captions, and Left/Width are in report units.
    /// </summary>
    private sealed record Col(string Key, string En, string Ar, string Ur, float Left, float Width);

    /// <summary>
    /// Shared layout state and object factories. The returned offsets let callers stack objects top
    /// to bottom inside a band.
    /// </summary>
    private sealed class LayoutContext(ThermalDesign design, ThermalLanguage language, float width, float scale, bool narrow)
    {
        public ThermalDesign Design { get; } = design;
        public ThermalLanguage Language { get; } = language;
        public float Width { get; } = width;
        public float Scale { get; } = scale;
        public bool Narrow { get; } = narrow;
        /// <summary>
        /// Any language other than English is laid out right-to-left: columns are reversed and item
        /// text is right-aligned.
        /// </summary>
        public bool Rtl => Language != ThermalLanguage.English;
        public HorzAlign ItemAlign => Rtl ? HorzAlign.Right : HorzAlign.Left;
        /// <summary>
        /// Counter appended to data-band names so that repeated base names still give distinct band
        /// names.
        /// </summary>
        private int _objectIndex;

        /// <summary>
        /// Every data band is bound to the one-row "Once" source. CanGrow and CanShrink let the
        /// band adjust to wrapped text at render time.
        /// </summary>
        public DataBand NewDataBand(string name, Report report)
        {
            var band = new DataBand
            {
                Name = name + _objectIndex++,
                Width = Width,
                CanGrow = true,
                CanShrink = true,
                DataSource = report.GetDataSource("Once")
            };
            return band;
        }

        /// <summary>
        /// Child bands carry no data source. They print after the band that holds them in its Child
        /// property.
        /// </summary>
        public ChildBand NewChildBand(string name, float width)
        {
            return new ChildBand
            {
                Name = name,
                Width = width,
                CanGrow = true,
                CanShrink = true
            };
        }

        /// <summary>
        /// Picks the Arabic or Latin font family from the design and scales the size, with a 5 pt
        /// floor. For example, 6 pt at scale 0.7 gives 4.2, which becomes 5.
        /// </summary>
        public Font Font(float points, bool bold, bool arabic)
            => new(arabic ? Design.FontAr : Design.FontEn, Math.Max(5f, points * Scale), bold ? FontStyle.Bold : FontStyle.Regular);

        /// <summary>
        /// Row height for a font size, rounded up plus 2. At scale 1, 8 pt gives ceil(14) + 2 = 16.
        /// At scale 1.6 it gives ceil(22.4) + 2 = 25.
        /// </summary>
        public float HeightFor(float points) => (float)Math.Ceiling(points * Scale * 1.75f) + 2f;

        public TextObject Text(
            string name,
            float left,
            float top,
            float width,
            float height,
            string? value,
            float points,
            bool bold,
            HorzAlign align,
            bool rtl = false)
        {
            // AllowExpressions is off so that square brackets in invoice data print literally
            // instead of being evaluated by FastReport. When rtl is set, Left and Right alignment
            // are swapped before storing, and Center is kept.
            return new TextObject
            {
                Name = name,
                Bounds = new RectangleF(left, top, width, height),
                Text = value ?? "",
                Font = Font(points, bold, rtl || ThermalReportGenerator.ReadableRtlText(value)),
                TextColor = Color.Black,
                HorzAlign = rtl ? ThermalReportGenerator.MirrorAlign(align) : align,
                VertAlign = VertAlign.Center,
                WordWrap = true,
                AllowExpressions = false,
                RightToLeft = rtl
            };
        }

        /// <summary>
        /// Adds one full-width centred line. Blank values add nothing and return top unchanged, and
        /// the value is trimmed. The returned offset counts one line height even if the object
        /// later grows.
        /// </summary>
        public float Text(BandBase band, string name, string? value, float points, bool bold, float top, bool rtl = false)
        {
            if (string.IsNullOrWhiteSpace(value))
                return top;
            var height = HeightFor(points);
            var text = Text(name, 0f, top, Width, height, value.Trim(), points, bold, HorzAlign.Center, rtl);
            text.CanGrow = true;
            band.Objects.Add(text);
            return top + height;
        }

        /// <summary>
        /// A plain rule is one dashed line at top+5. A bold rule is two solid lines at top+3 and
        /// top+6. Either kind consumes exactly 11 units.
        /// </summary>
        public float Rule(BandBase band, string name, float top, bool bold = false)
        {
            band.Objects.Add(Line(name, top + (bold ? 3 : 5), bold ? 1.2f : 1f, bold ? LineStyle.Solid : LineStyle.Dash));
            if (bold) band.Objects.Add(Line(name + "b", top + 6f, 1.2f, LineStyle.Solid));
            return top + 11f;
        }

        /// <summary>
        /// Zero-height full-width object whose border draws the horizontal rule.
        /// </summary>
        private LineObject Line(string name, float top, float width, LineStyle style)
        {
            var line = new LineObject
            {
                Name = name,
                Bounds = new RectangleF(0f, top, Width, 0f)
            };
            line.Border.Color = Color.Black;
            line.Border.Width = width;
            line.Border.Style = style;
            return line;
        }

        /// <summary>
        /// Adds a labelled value row. Blank values are skipped and return top unchanged. The height
        /// fits the larger of the value and label sizes, and the layout depends on the language.
        /// </summary>
        public float Row(BandBase band, string name, string en, string ar, string? value, float top, float points = 8f, float labelPoints = 7.5f, bool rtl = false)
        {
            if (string.IsNullOrWhiteSpace(value)) return top;
            var height = Math.Max(HeightFor(points), HeightFor(labelPoints));
            var layoutLanguage = Language;
            // Arabic on narrow paper falls back to the two-column layout, which keeps the Arabic
            // label and drops the English one to save width.
            if (Narrow && layoutLanguage == ThermalLanguage.Arabic) layoutLanguage = ThermalLanguage.Urdu;
            switch (layoutLanguage)
            {
                case ThermalLanguage.Arabic:
                {
                    // Three columns: English label on the left, value in the middle, Arabic label
                    // on the right. For example, width 280 gives 70, 114.8 and 95.2.
                    var labelWidth = Width * (Narrow ? 0.24f : 0.25f);
                    var valueWidth = Width * (Narrow ? 0.33f : 0.34f);
                    var middleWidth = Width - labelWidth - valueWidth;
                    band.Objects.Add(Text("txt" + name + "En", 0f, top, labelWidth, height, en, labelPoints, true, HorzAlign.Left));
                    var value2 = Text("txt" + name + "Value", labelWidth, top, middleWidth, height, value, points, true, HorzAlign.Center, rtl);
                    value2.CanGrow = true;
                    band.Objects.Add(value2);
                    var label2 = Text("txt" + name + "Ar", Width - valueWidth, top, valueWidth, height, ar, labelPoints, true, HorzAlign.Right, true);
                    label2.CanGrow = true;
                    band.Objects.Add(label2);
                    break;
                }
                case ThermalLanguage.Urdu:
                {
                    // Value on the left, right-to-left label on the right, with the label 0.5 pt
                    // larger. The label takes 42% of the width, or 48% on narrow paper.
                    var labelWidth = Width * (Narrow ? 0.48f : 0.42f);
                    var valueWidth = Width - labelWidth;
                    var value2 = Text("txt" + name + "Value", 0f, top, valueWidth, height, value, points, true, HorzAlign.Left, rtl);
                    value2.CanGrow = true;
                    band.Objects.Add(value2);
                    var label2 = Text("txt" + name + "Label", Width - labelWidth, top, labelWidth, height, ar, labelPoints + 0.5f, true, HorzAlign.Right, true);
                    label2.CanGrow = true;
                    band.Objects.Add(label2);
                    break;
                }
                default:
                {
                    // The English label takes 45% at the left and the value takes the remainder,
                    // right-aligned.
                    var labelWidth = Width * 0.45f;
                    band.Objects.Add(Text("txt" + name + "Label", 0f, top, labelWidth, height, en, labelPoints + 0.5f, true, HorzAlign.Left));
                    var value2 = Text("txt" + name + "Value", labelWidth, top, Width - labelWidth, height, value, points, true, HorzAlign.Right, rtl);
                    value2.CanGrow = true;
                    band.Objects.Add(value2);
                    break;
                }
            }

            return top + height;
        }

        /// <summary>
        /// Column shares sum to 1 in both cases: .42 + .15 + .20 + .23 with price, and .54 + .18 +
        /// .28 without. Reversing for RTL puts Item at the right. For example, width 280 with price
        /// gives lefts 0, 117.6, 159.6 and 215.6.
        /// </summary>
        public List<Col> Columns()
        {
            var withPrice = Design.ShowUnitPrice;
            var specs = new List<(string Key, string En, string Ar, string Ur, float Portion)>
            {
                ("Item", "Item", "الصنف", "تفصیل", withPrice ? 0.42f : 0.54f),
                ("Qty", "Qty", "الكمية", "تعداد", withPrice ? 0.15f : 0.18f)
            };
            if (withPrice)
                specs.Add(("Price", "Price", "السعر", "قیمت", 0.20f));
            specs.Add(("Total", "Total", "المجموع", "کل", withPrice ? 0.23f : 0.28f));
            if (Rtl) specs.Reverse();
            var columns = new List<Col>();
            var left = 0f;
            foreach (var spec in specs)
            {
                var w = Width * spec.Portion;
                columns.Add(new Col(spec.Key, spec.En, spec.Ar, spec.Ur, left, w));
                left += w;
            }

            return columns;
        }
    }

    /// <summary>
    /// Lays out one invoice line on the given band, either as two stacked lines or as table cells
    /// positioned by Columns(). It sets the band height itself.
    /// </summary>
    private static void AddItemRow(LayoutContext context, BandBase band, ThermalInvoiceLineDto line, int index)
    {
        // The item name is right-to-left for any non-English language, or when the name itself
        // contains RTL characters.
        var rtlValue = context.Language != ThermalLanguage.English || ReadableRtlText(line.ItemName);
        if (context.Design.ItemsStyle == ThermalItemsStyle.TwoLine)
        {
            // Name on its own full-width line; qty×price and total side by side underneath.
            var name = context.Text(
                $"txtItem{index}", 0f, 0f, context.Width, 16f, line.ItemName, 8f, true, context.ItemAlign, rtlValue);
            name.CanGrow = true;
            band.Objects.Add(name);
            // The detail shows "qty x price" only when unit prices are enabled, and otherwise just
            // the quantity.
            var detailText = context.Design.ShowUnitPrice
                ? $"{line.QtyDisplay} x {line.UnitPriceDisplay}"
                : line.QtyDisplay;
            var half = context.Width / 2f;
            var detail = context.Text(
                $"txtDetail{index}",
                context.Rtl ? half : 0f,
                16f,
                half,
                16f,
                detailText,
                8f,
                bold: false,
                context.Rtl ? HorzAlign.Right : HorzAlign.Left);
            var total = context.Text(
                $"txtTotal{index}",
                context.Rtl ? 0f : half,
                16f,
                half,
                16f,
                line.LineTotalDisplay,
                8f,
                bold: true,
                context.Rtl ? HorzAlign.Left : HorzAlign.Right);
            band.Objects.Add(detail);
            band.Objects.Add(total);
            band.Height = 34f;
            return;
        }
        // Table cells are 18 high. Item uses the language alignment. Qty, and every numeric cell
        // in RTL, is centred. Otherwise Price and Total are right-aligned.
        foreach (var column in context.Columns())
        {
            // Any key other than Item, Qty or Price falls to the line total, which covers the
            // Total column.
            var value = column.Key switch
            {
                "Item" => line.ItemName,
                "Qty" => line.QtyDisplay,
                "Price" => line.UnitPriceDisplay,
                _ => line.LineTotalDisplay
            };
            var text = context.Text(
                $"txt{column.Key}{index}",
                column.Left,
                0f,
                column.Width,
                18f,
                value,
                8f,
                true,
                column.Key == "Item" ? context.ItemAlign : column.Key == "Qty" || context.Rtl ? HorzAlign.Center : HorzAlign.Right,
                column.Key == "Item" && rtlValue);
            // Only the item name may wrap and grow the row, because the numeric cells are expected
            // to fit on one line.
            if (column.Key == "Item") text.CanGrow = true;
            band.Objects.Add(text);
        }
        band.Height = 18f;
    }

    /// <summary>
    /// Secondary label for Row: Arabic or Urdu text, and "" for English, whose layout never reads
    /// it.
    /// </summary>
    private static string Ui(ThermalLanguage language, string arabic, string urdu)
        => language switch { ThermalLanguage.Arabic => arabic, ThermalLanguage.Urdu => urdu, _ => "" };

    /// <summary>
    /// Column-head caption. Arabic stacks the Arabic caption over the English one, Urdu uses Urdu
    /// alone, and English uses English.
    /// </summary>
    private static string Ui(string english, string arabic, string urdu, LayoutContext context)
        => context.Language switch
        {
            ThermalLanguage.Arabic => arabic + "\n" + english,
            ThermalLanguage.Urdu => urdu,
            _ => english
        };

    /// <summary>
    /// Swaps Left and Right and leaves Center and Justify unchanged. Text uses it for right-to-left
    /// objects.
    /// </summary>
    private static HorzAlign MirrorAlign(HorzAlign align) => align switch
    {
        HorzAlign.Left => HorzAlign.Right,
        HorzAlign.Right => HorzAlign.Left,
        _ => align
    };

    /// <summary>
    /// True when any character falls in the Hebrew-through-Arabic-extended blocks or in the Hebrew
    /// and Arabic presentation forms. Null and empty give false.
    /// </summary>
    internal static bool ReadableRtlText(string? value)
        => !string.IsNullOrEmpty(value) && value.Any(ch => ch is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC');

    /// <summary>
    /// Treats a display string as an amount after stripping everything except digits, dots and
    /// minus signs. For example, "SAR 1,250.00" becomes 1250.00 and returns true, "0.00" returns
    /// false, and "-" fails to parse and returns false.
    /// </summary>
    private static bool HasAmount(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var cleaned = new string(value.Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray());
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount)
               && amount != 0;
    }

    /// <summary>Extracts just the NTN digits from the stored "VAT …  ·  NTN: X" line.</summary>
    static private string TaxIdValue(string? taxIdLine)
    {
        // Finds the first "NTN:" in any case and returns the trimmed text after it. For example,
        // "VAT 123 · NTN: 456-7" gives "456-7".
        if (string.IsNullOrWhiteSpace(taxIdLine)) return "";
        const string mark = "NTN:";
        var index = taxIdLine.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? "" : taxIdLine[(index + mark.Length)..].Trim();
    }

    /// <summary>
    /// The decoded image is copied into a new Bitmap because a GDI+ image loaded from a stream
    /// needs that stream alive, and both the stream and the source are disposed when the method
    /// returns. Zoom fits the image inside the box while keeping its aspect ratio.
    /// </summary>
    private static PictureObject ImageObject(string name, float left, float top, float width, float height, byte[] bytes)
    {
        using var buffer = new MemoryStream(bytes);
        using var source = Image.FromStream(buffer);
        return new PictureObject
        {
            Name = name,
            Bounds = new RectangleF(left, top, width, height),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            Image = new Bitmap(source)
        };
    }

    /// <summary>
    /// Encodes the payload with error-correction level M and renders a PNG at 10 pixels per module,
    /// with the quiet zone drawn.
    /// </summary>
    private static byte[] QrPng(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var qrCode = new PngByteQRCode(data);
        return qrCode.GetGraphic(10, true);
    }
}
