/*
 * Turns a thermal design, an invoice header and its item lines into a FastReport report built
 * entirely in code, and also builds a simpler key/value slip. Build stacks bands on one
 * unlimited-height page in a fixed order: header, items head, a chain of per-item line bands,
 * totals, an optional QR band, then the footer. Each band is bound to a one-row data source so it
 * prints exactly once. Objects are placed by a running Y offset: the FrCtx helpers add text, rules
 * and label/value rows at the current Y and return the next one, and each band's height is set
 * from the final offset. FrCtx also holds the language, which drives mirrored right-to-left
 * layouts, fonts, captions and the items-table column widths.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using FastReport;
using FastReport.Utils;
using RetailPOS.Domain.Branding;
using RetailPOS.Reporting.Templates;
using QRCoder;

namespace RetailPOS.Reporting.Designs;
/// <summary>
/// Builds a 58/80mm thermal invoice using <b>pure FastReport bands</b>.
/// Every element is a native FastReport object.
/// </summary>
public static class ThermalReportGenerator
{
    /// <summary>
    /// Builds the full receipt. Item lines are merged and reordered by the design before anything
    /// is measured. The gift flag then removes every amount, the VAT split, the payment rows and
    /// the invoice QR, while the item count stays. The returned report has not been prepared or
    /// printed yet.
    /// </summary>
    public static Report Build(ThermalDesign design, ThermalInvoiceHeaderDto h, IReadOnlyList<ThermalInvoiceLineDto> lines,
        ThermalLanguage language, byte[]? logoBytes, string? qrPayload)
    {
        // The usable text width is the paper width minus both margins. For example, 80 mm paper
        // with a 3 mm margin gives 74 mm, which is converted to report units so that every X
        // position and width below uses the same units as the band objects.
        int paperWidth = design.EffectivePaperWidthMm;
        // The margin is kept within 0–8 mm and the text scale within 0.7–1.6. An extreme design
        // value therefore cannot collapse the text area or blow fonts past the paper.
        var margin = (float)Math.Clamp(design.MarginMm, 0, 8);
        var scale = (float)Math.Clamp(design.TextScale, 0.7, 1.6);
        var Width = (paperWidth - margin * 2) * Units.Millimeters; // full text area, in report units
        // Only exactly 58 mm counts as narrow. BandRow and Columns use this flag to pick tighter
        // label splits.
        var narrow = paperWidth == 58;
        // Merging and sorting happen first. The VAT-split test on the next line, the item count
        // and the category headers all see the merged, ordered list.
        lines = ApplyItemsDisplay(design, lines);
        bool gift = h.IsGiftReceipt;
        // The VAT column appears only when some line carries a VAT amount. It is forced off on
        // gift receipts even if lines have VAT, because Gift hides every amount.
        var ctx = new FrCtx(design, language, Width, scale, narrow) { HasVatSplit = !gift && lines.Any(l => !string.IsNullOrWhiteSpace(l.VatDisplay)), Gift = gift };
        var report = new Report();
        // One empty row in a data source named "Once" makes every DataBand created by MakeBand
        // print a single time. A band with no row would print nothing.
        var dummy = new DataTable("Once");
        dummy.Columns.Add("X", typeof(string));
        dummy.Rows.Add("");
        report.RegisterData(dummy, "Once");
        report.GetDataSource("Once").Enabled = true;

        // PaperHeight is only a nominal A4 length. With UnlimitedHeight the page grows to fit all
        // bands, as a continuous roll needs.
        var page = new ReportPage { Name = "Page1", PaperWidth = paperWidth, PaperHeight = 297, UnlimitedHeight = true, LeftMargin = margin, RightMargin = margin, TopMargin = margin, BottomMargin = margin };
        report.Pages.Add(page);

        var header = ctx.MakeBand("HeaderBand", report);
        float y = 0;

        if (design.ShowLogo && logoBytes is { Length: > 0 })
        {
            // The logo height is clamped to 20–200. Its width is 1.6 times the height, capped at
            // the text width, and centred. A height of 60 gives a 96-wide box at x = (Width − 96)
            // / 2. Zoom sizing keeps the image's own aspect ratio inside that box.
            var imgH = (float)Math.Clamp(design.LogoHeightPx, 20, 200);
            var imgW = Math.Min(Width, imgH * 1.6f);
            header.Objects.Add(MakePicture("picLogo", (Width - imgW) / 2, y, imgW, imgH, logoBytes));
            y += imgH + 4;
        }

        // The pattern binds before &&, so the name is set right-to-left only on an Arabic or Urdu
        // bill whose name actually contains right-to-left characters.
        var businessHasArabic = language is ThermalLanguage.Arabic or ThermalLanguage.Urdu && ContainsArabic(h.BusinessName);
        // Each BandText call returns the Y below the line it added. It returns the same Y when the
        // value is blank, so hidden or empty fields leave no gap.
        y = ctx.BandText(header, "txtBusinessName", h.BusinessName, (float)design.BusinessNameSizePt, true, y, isOtherLanguage: businessHasArabic);
        if (design.ShowSecondaryName)
            y = ctx.BandText(header, "txtBusinessName2", h.BusinessNameSecondary, 9, true, y);
        if (design.ShowAddress)
            y = ctx.BandText(header, "txtAddress", h.Address, 8, true, y, isOtherLanguage: ContainsArabic(h.Address));
        if (design.ShowPhone)
            y = ctx.BandText(header, "txtPhone", h.Phone, 8, true, y);
        if (!string.IsNullOrWhiteSpace(design.ExtraHeaderLine))
            y = ctx.BandText(header, "txtExtraHeader", design.ExtraHeaderLine, 8, false, y, isOtherLanguage: ContainsArabic(design.ExtraHeaderLine));
        if (design.ShowTaxId)
        {
            // VAT and C.R. are fixed lines; Urdu bills get their own labels and an NTN line.
            y += 2;
            // Arabic bills print VAT and C.R. rows with Arabic labels. Every other language,
            // English included, also gets the Urdu-labelled C.R. row and an NTN row. On English
            // bills the default BandRow layout shows only the English label, so the Urdu text is
            // ignored there. BandRow drops any row whose value is blank.
            if (language == ThermalLanguage.Arabic)
            {
                y = ctx.BandRow(header, "Vat", "VAT No.", "الرقم الضريبي", h.SellerVat, y, 8, 7.5f, isOtherLanguage: false);
                y = ctx.BandRow(header, "Cr",  "C.R. No.", "السجل التجاري", h.SellerCrn, y, 8, 7.5f, isOtherLanguage: false);
            }
            else
            {
                string vatLabel = language == ThermalLanguage.Urdu ? "ٹیکس نمبر" : "VAT No.";
                y = ctx.BandRow(header, "Vat", "VAT No.", vatLabel, h.SellerVat, y, 8, 7.5f, isOtherLanguage: false);
                y = ctx.BandRow(header, "Cr",  "C.R. No.", "سی آر نمبر", h.SellerCrn, y, 8, 7.5f, isOtherLanguage: false);
                // The NTN value is cut from the free-text tax-id line. If that line has no "NTN:"
                // marker the result is empty, and the NTN row is skipped.
                string ntnFallback = ExtractNtnPart(h.TaxIdLine);
                y = ctx.BandRow(header, "Ntn", "NTN", "این ٹی این", ntnFallback, y, 8, 7.5f, isOtherLanguage: false);
            }
        }

        // Invoice title, framed by thick rules.
        if (design.ShowTitle && (!string.IsNullOrWhiteSpace(h.InvoiceTitleEn) || !string.IsNullOrWhiteSpace(h.InvoiceTitleAr)))
        {
            // The title is framed by two double rules. An Arabic bill shows the Arabic title at 12
            // pt above a smaller 9 pt English one. Other languages show only the English title at
            // 11 pt. When the title is hidden or both titles are blank, a single dashed rule
            // separates the header instead.
            y = ctx.BandLine(header, "divTitleTop", y, thick: true);
            if (language == ThermalLanguage.Arabic)
                y = ctx.BandText(header, "txtTitleAr", h.InvoiceTitleAr, 12, true, y, isOtherLanguage: true);
            y = ctx.BandText(header, "txtTitleEn", h.InvoiceTitleEn, language == ThermalLanguage.Arabic ? 9 : 11, true, y);
            y = ctx.BandLine(header, "divTitleBottom", y, thick: true);
        }
        else
            y = ctx.BandLine(header, "divHeader", y);
        // Reprint / Gift labels in a framed box
        if (h.IsReprint && design.MarkReprints)
            y = ctx.BandBoxTitle(header, "txtReprint", "*** REPRINT ***", Pick(language, "نسخة مكررة", "دوبارہ پرنٹ"), y);
        // The gift box is drawn after any reprint box, so a reprinted gift receipt shows both
        // boxes stacked.
        if (gift)
            y = ctx.BandBoxTitle(header, "txtGift", "GIFT RECEIPT", Pick(language, "إيصال هدية", "گفٹ رسید"), y);
        if (design.ShowCopyLabel && !string.IsNullOrWhiteSpace(h.CopyLabel))
            y = ctx.BandText(header, "txtCopyLabel", h.CopyLabel, 8, true, y, isOtherLanguage: ContainsArabic(h.CopyLabel));
        if (!string.IsNullOrWhiteSpace(h.NoteLine))
            y = ctx.BandText(header, "txtNoteLine", h.NoteLine, 8.5f, true, y, isOtherLanguage: ContainsArabic(h.NoteLine));
        // Pick returns an empty label on English bills. BandRow's English layout ignores it and
        // uses only the first label.
        if (design.ShowInvoiceNo)
            y = ctx.BandRow(header, "InvoiceNo", "Invoice No.", Pick(language, "رقم الفاتورة", "انوائس نمبر"), h.InvoiceNo, y);
        if (design.ShowDate)
            y = ctx.BandRow(header, "Date", "Date", Pick(language, "التاريخ", "تاریخ"), h.InvoiceDateDisplay, y);
        if (design.ShowHijriDate)
            y = ctx.BandRow(header, "Hijri", "Hijri date", Pick(language, "التاريخ الهجري", "ہجری تاریخ"), h.HijriDateDisplay, y);
        if (design.ShowSupplyDate) // a blank supply date is hidden
            y = ctx.BandRow(header, "Supply", "Supply date", Pick(language, "تاريخ التوريد", "ترسیل کی تاریخ"), h.SupplyDateDisplay, y);
        if (design.ShowCustomer)
            y = ctx.BandRow(header, "Customer", "Customer", Pick(language, "العميل", "کسٹمر"), h.CustomerName, y, isOtherLanguage: ContainsArabic(h.CustomerName));
        if (design.ShowCustomerPhone)
            y = ctx.BandRow(header, "CustPhone", "Phone", Pick(language, "هاتف العميل", "فون"), h.CustomerPhone, y);
        if (design.ShowCustomerVat)
            y = ctx.BandRow(header, "CustVat", "Customer VAT", Pick(language, "الرقم الضريبي للعميل", "کسٹمر ٹیکس نمبر"), h.CustomerVatNo, y);
        if (design.ShowCashier)
            y = ctx.BandRow(header, "Cashier", "Served by", Pick(language, "البائع", "کیشیئر"), h.CashierName, y, isOtherLanguage: ContainsArabic(h.CashierName));
        if (design.ShowTerminal)
            y = ctx.BandRow(header, "Terminal", "Till", Pick(language, "نقطة البيع", "کاؤنٹر"), h.TerminalName, y, isOtherLanguage: ContainsArabic(h.TerminalName));
        // The dashed rule under the customer and till rows is the last object in the header. The
        // band height becomes the final Y, and CanGrow lets the band stretch if wrapped text grows
        // at print time.
        y = ctx.BandLine(header, "divItemsTop", y);
        header.Height = y;
        page.Bands.Add(header);

        // ── Items table head. When the header is in an Eastern language (Arabic/Urdu) the
        //    whole table is mirrored: Item first on the right, Total leftmost.
        var headBand = ctx.MakeBand("ItemsHeadBand", report);
        // TwoLine style prints each item as a name line followed by a qty × price / total line.
        // Its head therefore has just two captions, split at the half width.
        bool two = design.ItemsStyle == ThermalItemsStyle.TwoLine;
        // Arabic captions stack the Arabic and English words on two lines (see ColumnHead), so the
        // head is nearly twice as tall as the single-line captions used for other languages.
        float headH = language == ThermalLanguage.Arabic ? 30f : 16f;
        if (two)
        {
            var halfC = Width / 2f;
            // On right-to-left bills the Item caption moves to the right half and Total to the
            // left, matching how FillLineBand places the name and the total.
            headBand.Objects.Add(ctx.MakeText("txtColItem", ctx.Rtl ? halfC : 0, 0, halfC, headH,
                ColumnHead("Item", "الصنف", "تفصیل", language), 7.5f, bold: true, align: ctx.ItemAlign, isOtherLanguage: language == ThermalLanguage.Urdu));
            if (!gift)
                headBand.Objects.Add(ctx.MakeText("txtColTotal", ctx.Rtl ? 0 : halfC, 0, halfC, headH,
                    ColumnHead("Total", "المجموع", "کل", language), 7.5f, bold: true, align: ctx.Rtl ? HorzAlign.Left : HorzAlign.Right, isOtherLanguage: language == ThermalLanguage.Urdu));
        }
        else
            foreach (var col in ctx.Columns())
                headBand.Objects.Add(ctx.MakeText("txtCol" + col.Key, col.Left, 0, col.Width, headH,
                    ColumnHead(col.En, col.Ar, col.Ur, language), 7.5f, bold: true,
                    align: col.Key == "Item" ? ctx.ItemAlign : HorzAlign.Center, isOtherLanguage: language == ThermalLanguage.Urdu));
        // The rule sits 1 unit below the captions. BandLine then adds its fixed 11-unit step, so a
        // non-Arabic head ends at 16 + 1 + 11 = 28.
        float finalHeadH = headH + 1f;
        finalHeadH = ctx.BandLine(headBand, "divItemsHead", finalHeadH);
        headBand.Height = finalHeadH;
        page.Bands.Add(headBand);

        // With no lines, no line band is created at all, and the totals band follows the items
        // head directly.
        if (lines.Count > 0)
        {
            // Only the first line band is added to the page. NextLineBand hangs every later band
            // off it as a ChildBand chain, so the whole chain prints in order beneath this one
            // band.
            var firstBand = ctx.MakeBand("LinesBand", report);
            page.Bands.Add(firstBand);
            var bands = new LineBandChain { First = firstBand, Last = firstBand, Rows = 0 };
            // Grouped by category: a bold header band drops in ahead of each category's first line.
            string? lastCategory = null;
            for (int i = 0; i < lines.Count; i++)
            {
                // This relies on ApplyItemsDisplay having sorted by category, so each category's
                // lines are contiguous and get one header. The comparison is ordinal and
                // case-sensitive, so categories that differ only in case get separate headers.
                if (design.ItemsOrder == ThermalItemsOrder.ByCategory
                    && lines[i].Category != lastCategory)
                {
                    lastCategory = lines[i].Category;
                    var headerBand = NextLineBand(ctx, ref bands);
                    // A blank category prints as "Other" on English bills and as the language's
                    // own word otherwise.
                    var cat = !string.IsNullOrWhiteSpace(lastCategory) ? lastCategory! : (language == ThermalLanguage.English ? "Other" : Pick(language, "أخرى", "دیگر"));
                    var catText = ctx.MakeText($"txtCategory{i}", 0, 2, ctx.Width, 16, cat, 8, true, ctx.ItemAlign, isOtherLanguage: ContainsArabic(cat));
                    // The font is rebuilt with the same family and size as MakeText chose, adding
                    // underline to bold for category headings.
                    catText.Font = new System.Drawing.Font(catText.Font, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
                    headerBand.Objects.Add(catText);
                    headerBand.Height = 18;
                }
                // one band per line via FastReport's native ChildBand chaining: a long
                // item name grows its own band (CanGrow objects inside) and the bands
                // below simply shift down on layout
                FillLineBand(ctx, NextLineBand(ctx, ref bands), lines[i], i);
            }
        }

        // ── Totals
        var totalsBand = ctx.MakeBand("TotalsBand", report);
        float yt = ctx.BandLine(totalsBand, "divTotalsTop", 0);
        if (design.ShowItemCount || gift)
        {
            // Quantities are summed after merging, while the count is the number of printed rows.
            // Lines with quantities 1, 2 and 0.5 print "3  /  3.5". On a gift receipt this row is
            // shown even if the design hides the item count.
            var qty = lines.Sum(l => l.QtyValue);
            yt = ctx.BandRow(totalsBand, "ItemCount", "Items / Qty",
                Pick(language, "الأصناف / الكمية", "آئٹمز / تعداد"), $"{lines.Count}  /  {qty:0.###}", yt);
        }

        if (gift)
        {
            // Gift receipts: no amounts, no VAT, no payment, no QR.
            totalsBand.Height = yt + 4;
            page.Bands.Add(totalsBand);
        }
        else
        {
            // Discount is shown only when the display text holds a non-zero number, so "0.00"
            // hides the row.
            bool hasDiscount = ParsesNonZero(h.DiscountDisplay);
            // The VAT row also appears when the seller has a VAT number, even if the tax is zero,
            // so VAT-registered sellers always show the line.
            bool hasVat = ParsesNonZero(h.TaxDisplay) || !string.IsNullOrWhiteSpace(h.SellerVat);

            // On an Arabic bill carrying the seller's VAT number the subtotal line
            // shows the taxable amount (before VAT) instead.
            if (design.ShowSubTotal)
            {
                // The Taxable row uses TaxableDisplay instead of SubTotalDisplay. BandRow skips it
                // if that value is blank, so then neither subtotal row appears.
                if (language == ThermalLanguage.Arabic && !string.IsNullOrWhiteSpace(h.SellerVat))
                    yt = ctx.BandRow(totalsBand, "Taxable", "Before VAT", "الإجمالي قبل الضريبة", h.TaxableDisplay, yt);
                else
                    yt = ctx.BandRow(totalsBand, "SubTotal", "Sub Total", Pick(language, "المجموع", "ذیلی ٹوٹل"), h.SubTotalDisplay, yt);
            }
            if (design.ShowDiscount && hasDiscount)
                yt = ctx.BandRow(totalsBand, "Discount", "Discount", Pick(language, "الخصم", "رعایت"), h.DiscountDisplay, yt);
            if (design.ShowVat && hasVat)
            {
                // The header's own VAT labels win when set. Urdu always uses its fixed label and
                // ignores VatLabelAr.
                var vatLabel = string.IsNullOrWhiteSpace(h.VatLabelEn) ? "VAT" : h.VatLabelEn;
                var vatLabelAr = language == ThermalLanguage.Urdu
                    ? "ٹیکس"
                    : (string.IsNullOrWhiteSpace(h.VatLabelAr) ? "ضريبة القيمة المضافة" : h.VatLabelAr);
                yt = ctx.BandRow(
                    totalsBand,
                    "Vat",
                    vatLabel,
                    vatLabelAr,
                    h.TaxDisplay,
                    yt);
            }

            if (design.ShowRounding && ParsesNonZero(h.RoundingDisplay))
                yt = ctx.BandRow(totalsBand, "Rounding", "Rounding", Pick(language, "التقريب", "راؤنڈنگ"), h.RoundingDisplay, yt);

            // ── GRAND TOTAL — thick rules both sides and a larger amount.
            yt = ctx.BandLine(totalsBand, "divGrandTop", yt, thick: true);
            // The grand total amount is clamped to 8–24 pt and its label is 10 pt. BandRow takes
            // the taller of the two line heights, so the row grows with the amount size.
            yt = ctx.BandRow(totalsBand, "Grand",
                language == ThermalLanguage.English ? "NET TOTAL" : "TOTAL",
                Pick(language, "الإجمالي", "کل رقم"), h.NetTotalDisplay,
                yt, (float)Math.Clamp(design.GrandTotalSizePt, 8d, 24d), 10);
            yt = ctx.BandLine(totalsBand, "divGrandBottom", yt, thick: true);

            // Quotations have not been paid, so both payment rows are skipped for them.
            if ((design.ShowPaymentMode || design.ShowPaid) && !h.IsQuotation)
            {
                // Paid / Refunded + amount, or the payment method alone.
                var pm = h.IsRefund ? "Refunded" : "Paid";
                // With payment mode shown, the English label reads "Paid (Card)" or "Refunded
                // (Card)". Otherwise it reads just "Paid" or "Refunded".
                var payLabel = design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentMode)
                    ? pm + " (" + h.PaymentMode + ")" : pm;
                // The Urdu refund label includes the payment mode whenever one is set, even if the
                // design hides the mode. The Arabic refund label never includes it.
                string payOther = language switch
                {
                    ThermalLanguage.Arabic when h.IsRefund => "المبلغ المسترد",
                    ThermalLanguage.Arabic => design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentModeAr) ? h.PaymentModeAr : "المدفوع",
                    ThermalLanguage.Urdu when h.IsRefund => !string.IsNullOrWhiteSpace(h.PaymentMode) ? "واپسی (" + h.PaymentMode + ")" : "واپسی",
                    ThermalLanguage.Urdu => design.ShowPaymentMode && !string.IsNullOrWhiteSpace(h.PaymentMode) ? "ادائیگی (" + h.PaymentMode + ")" : "ادائیگی",
                    _ => ""
                };
                // ShowPaid prints the amount paid. When only the payment mode is enabled, the row
                // shows the method name as its value instead, and BandRow hides the row if that
                // name is blank.
                if (design.ShowPaid)
                    yt = ctx.BandRow(totalsBand, "Paid", payLabel, payOther, h.AmountPaidDisplay, yt);
                else
                    yt = ctx.BandRow(totalsBand, "PayMode", "Payment",
                        Pick(language, "طريقة الدفع", "ادائیگی"), h.PaymentMode, yt);
            }
            // Change is hidden for quotations and whenever its amount parses as zero.
            if (design.ShowChange && !h.IsQuotation && ParsesNonZero(h.ChangeDisplay))
                yt = ctx.BandRow(totalsBand, "Change", "Change", Pick(language, "المتبقي", "بقایا"), h.ChangeDisplay, yt);
            if (design.ShowSavings && ParsesNonZero(h.SavingsDisplay))
                yt = ctx.BandRow(totalsBand, "Savings", "You saved", Pick(language, "وفّرت", "آپ کی بچت"), h.SavingsDisplay, yt, 9);
            // The balance block shows only when a final balance text exists. Its before and
            // this-bill rows can still drop out individually if their values are blank.
            if (design.ShowCustomerBalance && !string.IsNullOrWhiteSpace(h.BalanceAfterDisplay))
            {
                yt = ctx.BandLine(totalsBand, "divBalance", yt);
                yt = ctx.BandRow(totalsBand, "BalBefore", "Previous balance", Pick(language, "الرصيد السابق", "سابقہ بقایا"), h.BalanceBeforeDisplay, yt);
                yt = ctx.BandRow(totalsBand, "BalBill", "This bill", Pick(language, "هذه الفاتورة", "یہ بل"), h.ThisBillDisplay, yt);
                yt = ctx.BandRow(totalsBand, "BalAfter", "Balance now", Pick(language, "الرصيد الحالي", "موجودہ بقایا"), h.BalanceAfterDisplay, yt, 9);
            }
            if (design.ShowLoyaltyPoints && !string.IsNullOrWhiteSpace(h.LoyaltyPointsDisplay))
                yt = ctx.BandRow(totalsBand, "Points", "Loyalty points", Pick(language, "نقاط الولاء", "پوائنٹس"), h.LoyaltyPointsDisplay, yt);

            // The extra 4 units leave a gap below the last row before the next band.
            totalsBand.Height = yt + 4;
            page.Bands.Add(totalsBand);

            // ── QR code
            if (design.ShowQr && !gift && !string.IsNullOrWhiteSpace(qrPayload))
            {
                var qrBand = ctx.MakeBand("QrBand", report);
                // The QR side is kept between 60 and the smaller of 220 and the text width, then
                // centred 4 units below the band top.
                var qrSize = (float)Math.Clamp(design.QrSizePx, 60d, (double)Math.Min(220f, Width));
                qrBand.Objects.Add(MakePicture("picQr", (Width - qrSize) / 2, 4, qrSize, qrSize, RenderQrPng(qrPayload!)));
                // The next Y is the QR's 4-unit top offset plus its side plus a 4-unit gap.
                float yQ = qrSize + 8;
                if (design.ShowQrCaption)
                {
                    // Arabic bills always print a fixed two-line Arabic and English caption. Other
                    // languages print the header's QrCaption, which is skipped when blank.
                    if (language == ThermalLanguage.Arabic)
                    {
                        yQ = ctx.BandText(qrBand, "txtQrCaptionAr", "امسح الرمز للتحقق من الفاتورة", 7.5f, true, yQ, isOtherLanguage: true);
                        yQ = ctx.BandText(qrBand, "txtQrCaptionEn", "Scan to verify this invoice", 7, true, yQ);
                    }
                    else
                        yQ = ctx.BandText(qrBand, "txtQrCaption", h.QrCaption, 7.5f, true, yQ, isOtherLanguage: ContainsArabic(h.QrCaption));
                }
                qrBand.Height = yQ + 4;
                page.Bands.Add(qrBand);
            }
        }

        // ── Footer & branding
        var footerBand = ctx.MakeBand("FooterBand", report);
        // The footer band is always added, even when it holds only its opening rule, so every
        // receipt ends with a divider.
        float yf = ctx.BandLine(footerBand, "divFooter", 0);
        if (design.ShowFooterText)
            yf = ctx.BandText(footerBand, "txtFooterText", h.FooterText, 8, true, yf, isOtherLanguage: ContainsArabic(h.FooterText));
        if (!string.IsNullOrWhiteSpace(design.ExtraFooterLine))
            yf = ctx.BandText(footerBand, "txtExtraFooter", design.ExtraFooterLine, 8, false, yf, isOtherLanguage: ContainsArabic(design.ExtraFooterLine));
        if (!string.IsNullOrWhiteSpace(design.PolicyText))
        {
            yf += 2;
            // Policy text is split on line breaks after normalising CRLF. Each line is trimmed,
            // blank lines are dropped, and each remaining line becomes its own 7 pt text object
            // named txtPolicy0, txtPolicy1, and so on.
            var policyLines = design.PolicyText.Replace("\r\n", "\n").Split('\n')
                .Select(static l => l.Trim()).Where(static l => l.Length > 0);
            int pi = 0;
            foreach (var pl in policyLines)
                yf = ctx.BandText(footerBand, "txtPolicy" + pi++, pl, 7, false, yf, isOtherLanguage: ContainsArabic(pl));
        }
        // ── Invoice barcode with the invoice number under it
        if (design.ShowInvoiceBarcode && h.InvoiceBarcodePng is { Length: > 0 } barcodePng)
        {
            // The barcode image is 38 high and at most 210 wide, centred, and starts 4 below the
            // current Y. The next Y advances by 44, which is 4 above, 38 for the image and 2
            // below, before the invoice number is printed under it.
            float bw = Math.Min(Width, 210f);
            footerBand.Objects.Add(MakePicture("picInvoiceBarcode", (Width - bw) / 2, yf + 4, bw, 38, barcodePng));
            yf += 44;
            yf = ctx.BandText(footerBand, "txtInvoiceBarcodeNo", h.InvoiceNo, 7, false, yf);
        }
        // A promo image that is blank or fails to decode returns null, and the footer simply omits
        // it.
        var promoBytes = DecodePromoImage(design.PromoImageBase64);
        if (promoBytes is not null)
        {
            // The promo spans the full text width. Its height is clamped to 20–300, and Zoom keeps
            // its proportions inside that box.
            var promoH = (float)Math.Clamp(design.PromoImageHeightPx, 20, 300);
            footerBand.Objects.Add(MakePicture("picPromo", 0, yf + 4, Width, promoH, promoBytes));
            yf += promoH + 8;
        }
        // the extra QR under the fine print — skipped when blank
        if (!string.IsNullOrWhiteSpace(design.ExtraQrText))
        {
            // The extra QR has a fixed side of 90 regardless of paper width. Its text is trimmed
            // before encoding.
            const float xSize = 90;
            footerBand.Objects.Add(MakePicture("picExtraQr", (Width - xSize) / 2, yf + 4, xSize, xSize, RenderQrPng(design.ExtraQrText.Trim())));
            yf += xSize + 8;
            if (!string.IsNullOrWhiteSpace(design.ExtraQrCaption))
                yf = ctx.BandText(footerBand, "txtExtraQrCaption", design.ExtraQrCaption, 7.5f, true, yf, isOtherLanguage: ContainsArabic(design.ExtraQrCaption));
        }
        if (design.ShowSoftwareLine)
            yf = ctx.BandText(footerBand, "txtSoftware", AppBrand.SoftwareFooter, 7, false, yf + 2);
        // The band height stops 2 units below the last footer object, which is the end of the
        // receipt.
        footerBand.Height = yf + 2;
        page.Bands.Add(footerBand);
        return report;
    }

    /// <summary>
    /// Builds a key/value slip in the given language.
    /// Rows with <see cref="ThermalSlipRow.Value"/> null are headings; rows whose
    /// <see cref="ThermalSlipRow.Label"/> is "-" are dashed dividers.
    /// </summary>
    public static Report BuildSlip(
        ThermalDesign design,
        ThermalInvoiceHeaderDto h,
        ThermalLanguage language,
        string titleEn,
        string titleOther,
        string? note,
        IReadOnlyList<ThermalSlipRow> rows,
        byte[]? logoBytes)
    {
        // Uses the same paper, margin, scale and one-row data source set-up as Build, so slips
        // match receipts in width and fonts.
        int paperWidth = design.EffectivePaperWidthMm;
        var margin = (float)Math.Clamp(design.MarginMm, 0, 8);
        var scale = (float)Math.Clamp(design.TextScale, 0.7, 1.6);
        var Width = (paperWidth - margin * 2) * Units.Millimeters;
        // The context is created without a VAT split or gift flag. Neither matters here because
        // the slip never builds item columns.
        var ctx = new FrCtx(design, language, Width, scale, paperWidth == 58);
        var report = new Report();
        var dummy = new DataTable("Once");
        dummy.Columns.Add("X", typeof(string));
        dummy.Rows.Add("");
        report.RegisterData(dummy, "Once");
        report.GetDataSource("Once").Enabled = true;
        var page = new ReportPage
        {
            Name = "Page1",
            PaperWidth = paperWidth,
            PaperHeight = 297,
            UnlimitedHeight = true,
            LeftMargin = margin,
            RightMargin = margin,
            TopMargin = margin,
            BottomMargin = margin
        };
        report.Pages.Add(page);
        // Everything on the slip goes into this one band, positioned by the running Y.
        var band = ctx.MakeBand("SlipBand", report);
        float y = 0;

        if (design.ShowLogo && logoBytes is { Length: > 0 })
        {
            var imgH = (float)Math.Clamp(design.LogoHeightPx, 20, 200);
            var imgW = Math.Min(Width, imgH * 1.6f);
            band.Objects.Add(MakePicture("picLogo", (Width - imgW) / 2, y, imgW, imgH, logoBytes));
            y += imgH + 4;
        }
        y = ctx.BandText(band, "txtBusinessName", h.BusinessName, (float)design.BusinessNameSizePt, true, y, isOtherLanguage: ContainsArabic(h.BusinessName));
        if (design.ShowAddress)
            y = ctx.BandText(band, "txtAddress", h.Address, 8, true, y, isOtherLanguage: ContainsArabic(h.Address));
        if (design.ShowPhone)
            y = ctx.BandText(band, "txtPhone", h.Phone, 8, true, y);
        y = ctx.BandLine(band, "divTitleTop", y, thick: true);
        // The other-language title is always set right-to-left and printed above the English
        // title, but only on non-English slips.
        if (!string.IsNullOrWhiteSpace(titleOther) && language != ThermalLanguage.English)
            y = ctx.BandText(band, "txtTitleOther", titleOther, 11, true, y, isOtherLanguage: true);
        y = ctx.BandText(band, "txtTitle", titleEn, 11, true, y);
        y = ctx.BandLine(band, "divTitleBottom", y, thick: true);
        if (!string.IsNullOrWhiteSpace(note))
            y = ctx.BandText(band, "txtNote", note, 8, false, y, isOtherLanguage: ContainsArabic(note));

        // Rows are taken in order. A Label of "-" draws a dashed rule. A null Value makes a
        // centred 9 pt heading. Anything else becomes a label/value row, set at 10 pt when Bold
        // and at 8 pt otherwise. A row with an empty Value is dropped by BandRow.
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.Label == "-")
                y = ctx.BandLine(band, "divRow" + i, y);
            else if (row.Value is null)
                y = ctx.BandText(band, "txtHeading" + i,
                    language == ThermalLanguage.English || string.IsNullOrWhiteSpace(row.LabelOther) ? row.Label : row.LabelOther,
                    9, true, y, isOtherLanguage: language != ThermalLanguage.English && ContainsArabic(row.LabelOther));
            else
                y = ctx.BandRow(band, "Row" + i, row.Label, language == ThermalLanguage.English ? "" : row.LabelOther,
                    row.Value, y, row.Bold ? 10 : 8);
        }
        y = ctx.BandLine(band, "divEnd", y);
        // The print time comes from the local clock and is formatted with the invariant culture,
        // so month names stay in English whatever the machine's locale.
        y = ctx.BandText(band, "txtPrinted", DateTime.Now.ToString("dd MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), 7, false, y);
        if (design.ShowSoftwareLine)
            y = ctx.BandText(band, "txtSoftware", AppBrand.SoftwareFooter, 7, false, y + 2);
        band.Height = y + 4;
        page.Bands.Add(band);
        return report;
    }

    // ------------------------------------------------------------------

    /// <summary>Items table column: key, English, Arabic, Urdu caption, left and width.</summary>
    private sealed record Col(string Key, string En, string Ar, string Ur, float Left, float Width);

    /// <summary>The chain of line bands: the first data band, the last band added and the number of rows.</summary>
    private struct LineBandChain
    {
        /// <summary>
        /// The DataBand that sits on the page and heads the chain.
        /// </summary>
        public DataBand First;
        /// <summary>
        /// The band most recently handed out. The next ChildBand is attached as its Child.
        /// </summary>
        public BandBase Last;
        /// <summary>
        /// The number of bands handed out so far. Zero means the next call returns First itself.
        /// </summary>
        public int Rows;
    }

    /// <summary>
    /// The per-report layout context. It holds the design, language, text width, scale and
    /// paper-narrow flag, and provides the helpers that place objects at a Y and return the next Y.
    /// One instance should serve one report, because _seq numbers band names within it.
    /// </summary>
    private sealed class FrCtx(ThermalDesign design, ThermalLanguage language, float width, float scale, bool narrow)
    {
        /// <summary>
        /// This counter is appended to every band name made by MakeBand, so names such as
        /// HeaderBand0 and ItemsHeadBand1 stay unique within the report.
        /// </summary>
        private int _seq;

        public ThermalDesign Design { get; } = design;
        public ThermalLanguage Language { get; } = language;

        /// <summary>True when at least one line carries a VAT amount.</summary>
        public bool HasVatSplit { get; init; }
        /// <summary>
        /// The VAT column needs both the design switch and at least one line with a VAT amount. It
        /// is therefore always off on gift receipts.
        /// </summary>
        public bool ShowVat => Design.ShowVatColumn && HasVatSplit;
        /// <summary>True on a gift receipt: no amounts anywhere (quantity only), no unit price.</summary>
        public bool Gift { get; init; }

        public float Width { get; } = width;
        public float Scale { get; } = scale;
        public bool Narrow { get; } = narrow;
        /// <summary>
        /// Every non-English language is treated as right-to-left, which mirrors the items table
        /// and right-aligns item names.
        /// </summary>
        public bool Rtl => Language != ThermalLanguage.English;
        public HorzAlign ItemAlign => Rtl ? HorzAlign.Right : HorzAlign.Left;

        /// <summary>Quantity, followed by the unit when the design shows units.</summary>
        internal string QtyCell(ThermalInvoiceLineDto l) =>
            Design.ShowUnit && !string.IsNullOrWhiteSpace(l.Unit) ? l.QtyDisplay + " " + l.Unit : l.QtyDisplay;

        /// <summary>Secondary lines under an item: the other-language name, then code,
        /// barcode, line discount and VAT percent on one line.</summary>
        internal List<string> DetailLines(ThermalInvoiceLineDto l)
        {
            var list = new List<string>();
            // The other-language name is skipped when it equals the item name, to avoid printing
            // the same text twice.
            if (Design.ShowOtherLanguageName && !string.IsNullOrWhiteSpace(l.OtherName) && l.OtherName != l.ItemName)
                list.Add(l.OtherName!.Trim());
            var parts = new List<string>();
            if (Design.ShowItemCode && !string.IsNullOrWhiteSpace(l.ItemCode)) parts.Add(l.ItemCode!);
            // A barcode identical to the item code is not repeated.
            if (Design.ShowItemBarcode && !string.IsNullOrWhiteSpace(l.Barcode) && l.Barcode != l.ItemCode) parts.Add(l.Barcode!);
            // Discount and VAT percentages are amount details, so gift receipts leave them out.
            if (!Gift && Design.ShowLineDiscount && !string.IsNullOrWhiteSpace(l.DiscountPctDisplay))
                parts.Add(Pick("Disc", "خصم", "رعایت") + " " + l.DiscountPctDisplay);
            if (!Gift && Design.ShowVatPercent && !string.IsNullOrWhiteSpace(l.VatPctDisplay))
                parts.Add(Pick("VAT", "ضريبة", "ٹیکس") + " " + l.VatPctDisplay);
            // Code, barcode, discount and VAT are joined with two spaces into a single line. The
            // result has at most two entries: the other name, then this combined line.
            if (parts.Count > 0) list.Add(string.Join("  ", parts));
            return list;
        }

        /// <summary>Draws a centred title (and its other-language line) inside a bordered box.</summary>
        public float BandBoxTitle(BandBase band, string key, string title, string? titleOther, float y)
        {
            // The box rectangle is inset 1 unit from each side and extends 1 unit above the first
            // line and 1 below the last. The 1.5-wide border frames the text, and the method
            // returns 3 below the box.
            y += 2;
            float top = y;
            float h = LineHeight(10);
            band.Objects.Add(MakeText(key, 0, y, Width, h, title, 10, true, HorzAlign.Center));
            y += h;
            if (!string.IsNullOrWhiteSpace(titleOther))
            {
                band.Objects.Add(MakeText(key + "Other", 0, y, Width, h, titleOther, 10, true, HorzAlign.Center, true));
                y += h;
            }
            var box = new ShapeObject { Name = key + "Box", Bounds = new RectangleF(1, top - 1, Width - 2, y - top + 2), Shape = ShapeKind.Rectangle };
            box.Border.Width = 1.5f;
            band.Objects.Add(box);
            return y + 3;
        }

        // Gift receipts swap the columns for Item + Qty only — no amounts, ever.
        public List<Col> Columns()
        {
            // Column weights are fractions of the text width and add up to 1 in every branch. For
            // example, with no VAT and prices shown, a width of 280 gives Item 117.6, Qty 42,
            // Price 56 and Total 64.4.
            var priceShown = Design.ShowUnitPrice;
            var defs = new List<(string Key, string En, string Ar, string Ur, float Weight)>();
            // Gift receipts get only Item and Qty columns, so no price or total can appear.
            if (Gift)
            {
                defs.Add(("Item", "Item", "الصنف", "تفصیل", 0.75f));
                defs.Add(("Qty", "Qty", "الكمية", "تعداد", 0.25f));
            }
            else if (ShowVat)
            {
                defs.Add(("Item", "Item", "الصنف", "تفصیل", priceShown ? 0.33f : 0.44f));
                defs.Add(("Qty", "Qty", "كمية", "تعداد", priceShown ? 0.12f : 0.14f));
                if (priceShown) defs.Add(("Price", "Price", "السعر", "قیمت", 0.19f));
                defs.Add(("Vat", "VAT", "ضريبة", "ٹیکس", priceShown ? 0.15f : 0.18f));
                defs.Add(("Total", "Total", "المجموع", "کل", priceShown ? 0.21f : 0.24f));
            }
            else
            {
                defs.Add(("Item", "Item", "الصنف", "تفصیل", priceShown ? 0.42f : 0.54f));
                defs.Add(("Qty", "Qty", "الكمية", "تعداد", priceShown ? 0.15f : 0.18f));
                if (priceShown) defs.Add(("Price", "Price", "السعر", "قیمت", 0.20f));
                defs.Add(("Total", "Total", "المجموع", "کل", priceShown ? 0.23f : 0.28f));
            }
            // Reversing the definitions before X positions are assigned puts Total at x = 0 and
            // Item at the right edge.
            if (Rtl) defs.Reverse(); // Rtl mirrors the table: Item first on the right, total leftmost

            var cols = new List<Col>();
            float x = 0;
            foreach (var d in defs)
            {
                // Each column starts where the previous one ended, so the last column ends at
                // Width.
                float w = Width * d.Weight;
                cols.Add(new Col(d.Key, d.En, d.Ar, d.Ur, x, w));
                x += w;
            }
            return cols;
        }

        public string BandBody(ThermalInvoiceLineDto l)
        {
            // The ex-VAT price is used only when the design asks for it and the line actually has
            // one. Otherwise the normal unit price is returned.
            if (!Design.PriceExcludesVat || string.IsNullOrWhiteSpace(l.UnitPriceExVatDisplay))
                return l.UnitPriceDisplay;
            return l.UnitPriceExVatDisplay;
        }

        /// <summary>
        /// Any language other than Arabic or Urdu falls back to the English text.
        /// </summary>
        public string Pick(string en, string ar, string ur) => Language switch
        {
            ThermalLanguage.Arabic => ar,
            ThermalLanguage.Urdu => ur,
            _ => en
        };

        /// <summary>
        /// Each band takes its name from the prefix plus the running counter. It grows and shrinks
        /// with its objects and is bound to "Once" so it prints once.
        /// </summary>
        public DataBand MakeBand(string prefix, Report report)
        {
            var band = new DataBand
            {
                Name = prefix + _seq++,
                Width = Width,
                CanGrow = true,
                CanShrink = true,
                DataSource = report.GetDataSource("Once")
            };
            return band;
        }

        /// <summary>
        /// The Arabic design font is used for right-to-left text and the English font otherwise.
        /// The scaled size never drops below 5 pt.
        /// </summary>
        public Font Font(float size, bool bold, bool isOtherLanguage)
            => new(isOtherLanguage ? Design.FontAr : Design.FontEn, Math.Max(5, size * Scale), bold ? FontStyle.Bold : FontStyle.Regular);

        /// <summary>Height of one text line at the given point size.</summary>
        public float LineHeight(float size) => (float)Math.Ceiling(size * Scale * 1.75f) + 2;

        public TextObject MakeText(string name, float x, float y, float w, float h, string? value,
            float size, bool bold, HorzAlign align, bool isOtherLanguage = false)
        {
            // Null values print as empty text.
            var t = new TextObject
            {
                Name = name,
                Bounds = new RectangleF(x, y, w, h),
                Text = value ?? "",
                Font = Font(size, bold, isOtherLanguage || ContainsArabic(value)),
                TextColor = Color.Black,
                HorzAlign = isOtherLanguage ? Mirror(align) : align,
                VertAlign = VertAlign.Center,
                WordWrap = true,
                AllowExpressions = false,
                RightToLeft = isOtherLanguage
            };
            return t;
        }

        /// <summary>Adds a centred text line and returns the next Y.</summary>
        public float BandText(BandBase band, string name, string? value, float size, bool bold, float y, bool isOtherLanguage = false)
        {
            // Blank values add nothing and return Y unchanged. This is how every optional header
            // and footer line disappears without leaving a gap.
            if (string.IsNullOrWhiteSpace(value)) return y;
            float h = LineHeight(size);
            var t = MakeText(name, 0, y, Width, h, value!.Trim(), size, bold, HorzAlign.Center, isOtherLanguage);
            t.CanGrow = true;
            band.Objects.Add(t);
            return y + h;
        }

        public float BandLine(BandBase band, string name, float y, bool thick = false)
        {
            // A normal rule is one dashed line at y + 5. A thick rule is two solid lines at y + 3
            // and y + 6. Either way the next Y is y + 11.
            band.Objects.Add(MakeLine(name, y + (thick ? 3 : 5), thick ? 1.2f : 1f, thick ? LineStyle.Solid : LineStyle.Dash));
            if (thick)
                band.Objects.Add(MakeLine(name + "b", y + 6, 1.2f, LineStyle.Solid));
            return y + 11;
        }

        private LineObject MakeLine(string name, float y, float width, LineStyle style)
        {
            var line = new LineObject
            {
                Name = name,
                Bounds = new RectangleF(0, y, Width, 0),
                Border = { Color = Color.Black, Width = width, Style = style }
            };
            return line;
        }

        public float BandRow(BandBase band, string key, string English, string? other, string? value,
            float y, float size = 8, float labelSize = 7.5f, bool isOtherLanguage = false)
        {
            // Blank values skip the whole row, labels included. Callers therefore need no separate
            // null checks.
            if (string.IsNullOrWhiteSpace(value)) return y;
            // The row height fits whichever of the value and label sizes is taller.
            var h = Math.Max(LineHeight(size), LineHeight(labelSize));
            // the three-column Arabic row does not fit 58mm paper; use the two-column layout there
            var layout = Narrow && Language == ThermalLanguage.Arabic ? ThermalLanguage.Urdu : Language;

            switch (layout)
            {
                // Three columns: the English label on the left (25% of the width), the value in
                // the middle, and the Arabic label on the right (34%). At a width of 280 that
                // gives 70, 114.8 and 95.2.
                case ThermalLanguage.Arabic:
                    var wEn = Width * (Narrow ? 0.24f : 0.25f);
                    var wAr = Width * (Narrow ? 0.33f : 0.34f);
                    band.Objects.Add(MakeText("txt" + key + "En", 0, y, wEn, h, English, labelSize, true, HorzAlign.Left));
                    var arValue = MakeText("txt" + key + "Value", wEn, y, Width - wEn - wAr, h, value!, size, true, HorzAlign.Center, isOtherLanguage);
                    arValue.CanGrow = true;
                    band.Objects.Add(arValue);
                    var arLabel = MakeText("txt" + key + "Ar", Width - wAr, y, wAr, h, other, labelSize, true, HorzAlign.Right, true);
                    arLabel.CanGrow = true;
                    band.Objects.Add(arLabel);
                    break;
                // Two columns: the value on the left and the other-language label on the right.
                // The label takes 42% of the width, or 48% on narrow paper, and is set half a
                // point larger than labelSize.
                case ThermalLanguage.Urdu:
                    var wLabel = Width * (Narrow ? 0.48f : 0.42f);
                    var urValue = MakeText("txt" + key + "Value", 0, y, Width - wLabel, h, value!, size, true, HorzAlign.Left, isOtherLanguage);
                    urValue.CanGrow = true;
                    band.Objects.Add(urValue);
                    var urLabel = MakeText("txt" + key + "Label", Width - wLabel, y, wLabel, h, other, labelSize + 0.5f, true, HorzAlign.Right, true);
                    urLabel.CanGrow = true;
                    band.Objects.Add(urLabel);
                    break;
                // English layout: the label takes the left 45% and the value is right-aligned in
                // the remaining 55%.
                default:
                    var wen = Width * 0.45f;
                    band.Objects.Add(MakeText("txt" + key + "Label", 0, y, wen, h, English, labelSize + 0.5f, true, HorzAlign.Left));
                    var enValue = MakeText("txt" + key + "Value", wen, y, Width - wen, h, value!, size, true, HorzAlign.Right, isOtherLanguage);
                    enValue.CanGrow = true;
                    band.Objects.Add(enValue);
                    break;
            }
            return y + h;
        }

        /// <summary>
        /// Swaps only left and right. Centre and justify are returned unchanged.
        /// </summary>
        public static HorzAlign Mirror(HorzAlign v) => v switch
        {
            HorzAlign.Left => HorzAlign.Right,
            HorzAlign.Right => HorzAlign.Left,
            _ => v
        };
    }

    /// <summary>Merges identical lines when the design asks for it, then applies the design's item order.</summary>
    private static IReadOnlyList<ThermalInvoiceLineDto> ApplyItemsDisplay(ThermalDesign design, IReadOnlyList<ThermalInvoiceLineDto> lines)
    {
        // The list is grouped and ordered lazily here, then materialised once at the end.
        IEnumerable<ThermalInvoiceLineDto> result = lines;
        if (design.MergeSameItems)
        {
            var merged = new List<ThermalInvoiceLineDto>();
            // Lines merge only when the name, unit price text, unit and discount text all match
            // exactly. Lines with the same name but a different price stay separate. GroupBy keeps
            // groups in order of first appearance.
            foreach (var group in lines.GroupBy(l => (l.ItemName, l.UnitPriceDisplay, l.Unit, l.DiscountPctDisplay)))
            {
                var first = group.First();
                // A single-line group keeps its original object, including any fields the merged
                // copy does not carry over.
                if (group.Count() == 1)
                {
                    merged.Add(first);
                    continue;
                }
                var qty = group.Sum(l => l.QtyValue);
                var total = group.Sum(l => l.LineTotalValue);
                // VAT is summed only when every line in the group has a value. If any line lacks
                // one, the merged line gets no VAT and a blank VAT text.
                decimal? vat = group.All(l => l.VatValue.HasValue) ? group.Sum(l => l.VatValue!.Value) : null;
                var vatText = vat?.ToString("N2", CultureInfo.InvariantCulture) ?? "";
                merged.Add(new ThermalInvoiceLineDto
                {
                    ItemName = first.ItemName,
                    UnitPriceDisplay = first.UnitPriceDisplay,
                    UnitPriceExVatDisplay = first.UnitPriceExVatDisplay,
                    QtyValue = qty,
                    QtyDisplay = qty.ToString("0.###", CultureInfo.InvariantCulture),
                    LineTotalValue = total,
                    LineTotalDisplay = total.ToString("N2", CultureInfo.InvariantCulture),
                    VatValue = vat,
                    VatDisplay = vatText,
                    Linevat = vatText,
                    ItemCode = first.ItemCode,
                    Barcode = first.Barcode,
                    OtherName = first.OtherName,
                    Unit = first.Unit,
                    Category = first.Category,
                    DiscountPctDisplay = first.DiscountPctDisplay,
                    VatPctDisplay = first.VatPctDisplay
                });
            }
            result = merged;
        }
        // By-name order is case-insensitive in the current culture. By-category order puts blank
        // categories last, then sorts names case-insensitively. Both sorts are stable, so lines
        // keep their original order within a name or category.
        result = design.ItemsOrder switch
        {
            ThermalItemsOrder.ByName => result.OrderBy(l => l.ItemName, StringComparer.CurrentCultureIgnoreCase),
            ThermalItemsOrder.ByCategory => result.OrderBy(l => string.IsNullOrWhiteSpace(l.Category) ? 1 : 0)
                .ThenBy(l => l.Category, StringComparer.CurrentCultureIgnoreCase),
            _ => result
        };
        return result.ToList();
    }

    /// <summary>
    /// Builds a picture object from encoded image bytes. Image.FromStream needs its stream for the
    /// image's lifetime, so the image is copied into a new Bitmap first. That lets both the stream
    /// and the decoded image be disposed here.
    /// </summary>
    private static FastReport.PictureObject MakePicture(string name, float x, float y, float width, float height, byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var image = Image.FromStream(ms);
        return new FastReport.PictureObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            Image = new Bitmap(image)
        };
    }

    /// <summary>
    /// Decodes the stored promo-image data-URL (saved by the design page) to raw bytes;
    /// null when blank or undecodable so a bad image just doesn't print.
    /// </summary>
    private static byte[]? DecodePromoImage(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl)) return null;
        // A "data:" prefix is stripped only when a comma follows it. Anything else is treated as
        // bare Base64, so raw Base64 values also work.
        var comma = dataUrl.IndexOf(',');
        var b64 = dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0
            ? dataUrl[(comma + 1)..] : dataUrl;
        // Base64 errors and images GDI+ cannot load both end in the catch, so a bad value yields
        // null rather than an exception.
        try
        {
            var bytes = Convert.FromBase64String(b64.Trim());
            // validate it's really an image FastReport can show
            using var ms = new MemoryStream(bytes);
            using var image = Image.FromStream(ms);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] RenderQrPng(string payload)
    {
        using var gen = new QRCodeGenerator();
        // Uses medium error correction. GetGraphic(10) draws 10 pixels per module and returns the
        // PNG bytes, which MakePicture then scales to the requested size.
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(10);
    }

    /// <summary>Items-table column caption: Arabic above English, Urdu alone, or English.</summary>
    private static string ColumnHead(string en, string ar, string ur, ThermalLanguage language) => language switch
    {
        ThermalLanguage.Arabic => ar + "\n" + en,
        ThermalLanguage.Urdu => ur,
        _ => en
    };

    /// <summary>The other-language label of a row; empty on English bills.</summary>
    private static string Pick(ThermalLanguage language, string ar, string ur) => language switch
    {
        ThermalLanguage.Arabic => ar,
        ThermalLanguage.Urdu => ur,
        _ => ""
    };

    /// <summary>Returns the band for the next line: the first data band, then a fresh child
    /// band chained under the previous one, so a taller line band pushes the rest down.</summary>
    private static FastReport.BandBase NextLineBand(FrCtx ctx, ref LineBandChain chain)
    {
        // The first call returns the chain's DataBand. For example, the third call (Rows = 2)
        // creates LineRow2 and makes it the Child of LineRow1. Children are reached only through
        // the Child links, never through page.Bands.
        FastReport.BandBase band;
        if (chain.Rows > 0)
        {
            band = new FastReport.ChildBand { Name = "LineRow" + chain.Rows, Width = ctx.Width, CanGrow = true, CanShrink = true };
        }
        else
            band = chain.First;
        // Last moves forward only after the new band is linked, so each band has exactly one child
        // and the order follows the calls.
        if (chain.Rows > 0) { chain.Last.Child = (FastReport.ChildBand)band; chain.Last = band; }
        chain.Rows++;
        return band;
    }

    /// <summary>Fills one item line: either the two-line style (name, then qty × price and
    /// total) or one row of table columns, with detail lines under the item name.</summary>
    private static void FillLineBand(FrCtx ctx, FastReport.BandBase band, ThermalInvoiceLineDto line, int i)
    {
        // An item name is laid out right-to-left on any non-English bill, or when it contains
        // right-to-left script on an English bill.
        var rtl = ctx.Language != ThermalLanguage.English || ContainsArabic(line.ItemName);
        // The item name size is clamped to 6–14 pt.
        float nameSize = (float)Math.Clamp(ctx.Design.ItemNameSizePt, 6d, 14d);
        bool nameBold = ctx.Design.BoldItemNames;
        var details = ctx.DetailLines(line);

        if (ctx.Design.ItemsStyle == ThermalItemsStyle.TwoLine)
        {
            // TwoLine layout: the name spans the full width at the top, detail lines start 16
            // below, and the qty × price line goes under them.
            var name = ctx.MakeText($"txtItem{i}", 0, 0, ctx.Width, 16, line.ItemName, nameSize, nameBold, ctx.ItemAlign, rtl);
            name.CanGrow = true;
            band.Objects.Add(name);
            float y = AddDetailLines(ctx, band, details, i, 0, ctx.Width, 16);
            // Gift receipts show only the quantity. Otherwise it reads like "2 kg x 5.00", with
            // the line's VAT appended in the bill's language when the VAT column applies.
            var detail = ctx.Design.ShowUnitPrice && !ctx.Gift ? ctx.QtyCell(line) + " x " + ctx.BandBody(line) : ctx.QtyCell(line);
            if (ctx.ShowVat && !string.IsNullOrWhiteSpace(line.VatDisplay))
                detail += ctx.Language switch
                {
                    ThermalLanguage.Arabic => "  ضريبة " + line.VatDisplay,
                    ThermalLanguage.Urdu => "  ٹیکس " + line.VatDisplay,
                    _ => "  VAT " + line.VatDisplay
                };
            // The qty line takes 64% of the width and the total takes 36%. On right-to-left bills
            // the total moves to the left. On gift receipts the qty line takes the full width and
            // no total is added.
            float detailW = ctx.Gift ? ctx.Width : ctx.Width * 0.64f;
            float totalW = ctx.Width - detailW;
            var detailText = ctx.MakeText($"txtDetail{i}", ctx.Rtl ? totalW : 0, y, detailW, 16, detail, 8, false, ctx.Rtl ? HorzAlign.Right : HorzAlign.Left);
            detailText.CanGrow = true;
            band.Objects.Add(detailText);
            if (!ctx.Gift)
                band.Objects.Add(ctx.MakeText($"txtTotal{i}", ctx.Rtl ? 0 : detailW, y, totalW, 16, line.LineTotalDisplay, 8, true, ctx.Rtl ? HorzAlign.Left : HorzAlign.Right));
            // The band height covers the detail line plus 2 units. CanGrow on the texts lets it
            // stretch further at print time.
            band.Height = y + 18;
            return;
        }

        Col? itemCol = null;
        foreach (var col in ctx.Columns())
        {
            // Any key other than Item, Qty, Price or Vat, which in practice is Total, shows the
            // line total.
            var val = col.Key switch { "Item" => line.ItemName, "Qty" => ctx.QtyCell(line), "Price" => ctx.BandBody(line), "Vat" => line.VatDisplay, _ => line.LineTotalDisplay };
            bool isItem = col.Key == "Item";
            // Item follows the bill direction and Qty is centred. Every other column is
            // right-aligned on English bills and centred on right-to-left bills.
            var align = isItem ? ctx.ItemAlign : col.Key == "Qty" || ctx.Rtl ? HorzAlign.Center : HorzAlign.Right;
            // Only the item cell uses the item name size and boldness settings. All other cells
            // are bold 8 pt.
            var cell = ctx.MakeText($"txt{col.Key}{i}", col.Left, 0, col.Width, 18, val, isItem ? nameSize : 8, isItem ? nameBold : true, align, isItem && rtl);
            if (isItem) { cell.CanGrow = true; itemCol = col; }
            // Quantity: when the unit stacks below the figure, that row must grow too.
            if (col.Key == "Qty" && ctx.Design.ShowUnit) { cell.CanGrow = true; cell.VertAlign = VertAlign.Top; }
            band.Objects.Add(cell);
        }
        float height = 18;
        // Detail lines sit under the item column only, starting at 18, and set the band height.
        // With no details the row stays 18 high.
        if (itemCol is not null && details.Count > 0)
            height = AddDetailLines(ctx, band, details, i, itemCol.Left, itemCol.Width, 18);
        band.Height = height;
    }

    /// <summary>Adds the small detail lines under an item name and returns the next Y.</summary>
    private static float AddDetailLines(FrCtx ctx, FastReport.BandBase band, List<string> details, int i, float x, float w, float y)
    {
        // Each detail line is a 7 pt row, 13 units high, that can grow if it wraps. The returned Y
        // is the base plus 13 for each line, for example 18 + 2 × 13 = 44.
        for (int d = 0; d < details.Count; d++)
        {
            var sub = ctx.MakeText($"txtSub{i}_{d}", x, y, w, 13, details[d], 7, false, ctx.ItemAlign, ContainsArabic(details[d]));
            sub.CanGrow = true;
            band.Objects.Add(sub);
            y += 13;
        }
        return y;
    }

    /// <summary>True when the text holds right-to-left script (U+0590..U+08FF, U+FB1D..U+FEFC).</summary>
    internal static bool ContainsArabic(string? s) => !string.IsNullOrEmpty(s) && s.Any(static c => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC');

    /// <summary>True when the text contains a non-zero number.</summary>
    private static bool ParsesNonZero(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Only the first number in the text is tested, and thousands commas are allowed. So "Total
        // 1,250.00" counts as non-zero, while "0.00", text with no digits, and blank text all give
        // false.
        var m = Regex.Match(s, @"-?\d[\d,]*(\.\d+)?");
        return m.Success && decimal.TryParse(m.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) && v != 0;
    }

    /// <summary>Returns the text after "NTN:" in the tax-id line; empty when there is none.</summary>
    private static string ExtractNtnPart(string? taxIdLine)
    {
        if (string.IsNullOrWhiteSpace(taxIdLine)) return "";
        // The marker is matched case-insensitively. Everything after it, trimmed, is returned:
        // "Tax NTN: 1234-5 " gives "1234-5".
        var start = taxIdLine.IndexOf("NTN:", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        return taxIdLine[(start + 4)..].Trim();
    }
}
