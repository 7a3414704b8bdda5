using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Branding;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Reporting.Designs;
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Client.Wpf.Services;

public class WindowsReceiptPrinter : IReceiptPrinter
{
    private readonly ILocalPrinterSettingsService _printerSettings;
    private readonly IServiceScopeFactory _scopes;
    private const int PaperWidthHundredthsOfInch = 315; // 80mm
    private const int PaperWidth58HundredthsOfInch = 228; // 58mm
    private const int ExportDpi = 300;

    /// <summary>
    /// These clients are reassigned from a fresh scope on every print, under _printLock. They are
    /// only valid inside PrintReceiptAsync. SellerTaxIdsAsync and BuildReportDataAsync depend on
    /// them being set first.
    /// </summary>
    private ISystemSettingsApiClient _settingsApi = null!;
    private IZatcaApiClient _zatcaApi = null!;
    private IFbrApiClient _fbrApi = null!;
    private readonly SemaphoreSlim _printLock = new(1, 1);

    /// <summary>
    /// Seller VAT / CRN / NTN for the tax block: the full ZATCA header supplies VAT & CRN; when it
    /// lacks them or is absent (the simplified / concise path leaves that header hollow) fall back
    /// to ZATCA Details and, in the FBR company, the FBR seller NTN. Empty strings when a value is
    /// genuinely unset.
    /// </summary>
    private async Task<(string Vat, string Crn, string Ntn)> SellerTaxIdsAsync(ZatcaInvoicePrintInfoDto? zatca, CancellationToken ct)
    {
        var vat = zatca?.SellerVat ?? "";
        var cr = zatca?.SellerCrn ?? "";
        var ntn = "";
        // Each missing value is filled independently. A VAT number from the print info is kept
        // even when the CR has to come from the settings.
        if (string.IsNullOrWhiteSpace(vat) || string.IsNullOrWhiteSpace(cr))
        {
            try
            {
                var z = await _zatcaApi.GetSettingsAsync(ct);
                if (z is not null)
                {
                    if (string.IsNullOrWhiteSpace(vat)) vat = z.Vat ?? "";
                    if (string.IsNullOrWhiteSpace(cr)) cr = z.Crn ?? "";
                }
            }
            catch { /* ZATCA settings unavailable — keep whatever we have */ }
        }
        // NTN is looked up only for a non-Arabian brand, and only when an FBR client exists.
        // Otherwise it stays empty.
        if (!AppBrand.IsArabian && _fbrApi is not null)
        {
            try { var fbr = await _fbrApi.GetSettingsAsync(ct); ntn = fbr?.SellerNtnOrCnic ?? ""; }
            catch { /* FBR settings unavailable — keep whatever we have */ }
        }
        // Values are trimmed, so whitespace-only ids count as unset in the tax line.
        return (vat.Trim(), cr.Trim(), ntn.Trim());
    }

    public WindowsReceiptPrinter(ILocalPrinterSettingsService printerSettings, IServiceScopeFactory scopes)
    {
        _printerSettings = printerSettings;
        _scopes = scopes;
    }

    public Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().ReceiptPrinterName;
        // Available only when an assigned name is present among the installed printer names.
        if (string.IsNullOrWhiteSpace(printerName)) return Task.FromResult(false);
        return Task.FromResult(_printerSettings.GetInstalledPrinterNames().Contains(printerName));
    }

    public async Task PrintReceiptAsync(ReceiptData receipt, CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().ReceiptPrinterName;
        // Thrown before the lock is taken, so a missing printer never blocks other callers.
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("No receipt printer configured for this terminal. Set one in Settings -> Printer Settings.");

        // A receipt is composed into a bitmap. GDI+ Graphics and PrintDocument are NOT
        // thread-safe, and the per-print API clients live in instance fields: run settings reads,
        // composition and the spool for one caller at a time.
        await _printLock.WaitAsync(ct);
        try
        {
            // The scope is disposed when the try block ends, so the clients above must not be used
            // after this print.
            using var printScope = _scopes.CreateScope();
            _settingsApi = printScope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            _zatcaApi = printScope.ServiceProvider.GetRequiredService<IZatcaApiClient>();
            // GetService may return null when no FBR client is registered. SellerTaxIdsAsync
            // checks for that before using it.
            _fbrApi = printScope.ServiceProvider.GetService<IFbrApiClient>()!;
            var designs = printScope.ServiceProvider.GetService<IPrintDesignApiClient>();
            using var rendered = await BuildReceiptImageAsync(receipt, designs, ct);
            PrintImage(printerName, rendered.Image, "Receipt " + receipt.InvoiceNo, rendered.PaperWidth);
        }
        finally { _printLock.Release(); }
    }

    /// <summary>The rendered receipt image + the paper width (1/100in) it must be spooled at — 58mm
    /// when the saved design is a 2"-roll layout, 80mm otherwise.</summary>
    private sealed record RenderedReceipt(Bitmap Image, int PaperWidth) : IDisposable
    {
        public void Dispose() => Image.Dispose();
    }

    /// <summary>Pulls the ZATCA print payload (QR, per-line VAT math) and builds the receipt bitmap.</summary>
    private async Task<RenderedReceipt> BuildReceiptImageAsync(ReceiptData receipt, IPrintDesignApiClient? designs, CancellationToken ct)
    {
        // Pull ZATCA QR + per-line VAT math from the server projection.
        ZatcaInvoicePrintInfoDto? zatca = null;
        // Without an invoice id there is no print info. The receipt then has no QR, no ZATCA
        // titles and no per-line VAT.
        if (receipt.SalesInvoiceId.HasValue)
        {
            try { zatca = await _zatcaApi.GetInvoicePrintInfoAsync(receipt.SalesInvoiceId.Value, ct); }
            catch { /* ZATCA info unavailable — render the receipt without the QR/per-line VAT. */ }
        }

        var (templateFileName, header, lines, logoBytes) = await BuildReportDataAsync(receipt, zatca, ct);
        var design = await LoadThermalDesignAsync(designs, ct);

        // A saved "Print designs" layout draws the thermal receipt; otherwise the built-in builder.
        if (design != null)
        {
            try
            {
                var qrB64 = zatca?.QrBase64;
                var language = LanguageOf(templateFileName);
                // The token only stops the build from starting. Once composition is running it is
                // not interrupted.
                var rendered = await Task.Run(() => ThermalReceiptBuilder.BuildReceiptImage(
                    design, language, header, lines, logoBytes, qrB64), ct);
                // Only a design reporting exactly 58 mm gets the narrow paper. Any other width
                // spools at 80 mm, and so does the fallback below.
                return new RenderedReceipt(rendered,
                    design.EffectivePaperWidthMm == 58 ? PaperWidth58HundredthsOfInch : PaperWidthHundredthsOfInch);
            }
            catch { /* a bad saved design must never lose a sale — fall back to the built-in layout */ }
        }

        var templateQr = zatca?.QrBase64;
        var image = await Task.Run(() => ThermalReceiptBuilder.BuildReceiptImage(templateFileName, header, lines, logoBytes, templateQr), ct);
        return new RenderedReceipt(image, PaperWidthHundredthsOfInch);
    }

    /// <summary>
    /// Must stay in step with the file names chosen at the end of BuildReportDataAsync. An
    /// unmatched name renders in English.
    /// </summary>
    private static ThermalLanguage LanguageOf(string templateFileName) => templateFileName switch
    {
        "ThermalInvoice80mm_Arabic.frx" => ThermalLanguage.Arabic,
        "ThermalInvoice80mm_Urdu.frx" => ThermalLanguage.Urdu,
        _ => ThermalLanguage.English,
    };

    /// <summary>Maps the system language setting to a bitmap-receipt font language.</summary>
    public static async Task<ThermalLanguage> GetThermalLanguageAsync(ISystemSettingsApiClient settingsApi, CancellationToken ct = default)
        => (await GetThermalInvoiceLanguageAsync(settingsApi, ct)) switch
        {
            "Arabic" => ThermalLanguage.Arabic,
            "Urdu" => ThermalLanguage.Urdu,
            _ => ThermalLanguage.English,
        };

    /// <summary>The saved default thermal receipt design, or null (falls back to the built-in layout).</summary>
    public static async Task<ThermalDesign?> LoadThermalDesignAsync(IPrintDesignApiClient? designs, CancellationToken ct = default)
    {
        if (designs is null) return null;
        try
        {
            var rec = await designs.GetDefaultAsync("ThermalReceipt", ct);
            // Any failure, including bad JSON, yields null, so the caller uses the built-in
            // layout.
            return rec is null ? null : ThermalDesign.FromJson(rec.DefinitionJson);
        }
        catch { return null; }
    }

    /// <summary>A representative receipt (3 lines) at layout-editor time, with the real builder's
    /// labels and tax details (seller VAT/CR, the grand-total VAT breakdown rows, per-line VAT)
    /// in the receipt's own language.</summary>
    public static (ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines) SampleReceipt(
        ThermalLanguage language, string currency, string nameEn, string nameAr, string address,
        string phone, string footer, string vat, string cr)
    {
        bool ar = language == ThermalLanguage.Arabic, ur = language == ThermalLanguage.Urdu;
        string M(decimal v) => FormatMoney(v, currency);
        // Tax titles and the "VAT 15%" label appear only when a seller VAT number is supplied.
        bool isStd = !string.IsNullOrWhiteSpace(vat);
        var nameEnOrDefault = string.IsNullOrWhiteSpace(nameEn) ? "ArabianPOS" : nameEn;
        var header = new ThermalInvoiceHeaderDto
        {
            BusinessName = ar || ur ? (string.IsNullOrWhiteSpace(nameAr) ? nameEnOrDefault : nameAr) : nameEnOrDefault,
            BusinessNameSecondary = ar && !string.IsNullOrWhiteSpace(nameAr) ? nameEnOrDefault : "",
            Address = address ?? "", Phone = phone ?? "",
            InvoiceNo = "INV-0001",
            InvoiceDateDisplay = DateTime.Now.ToString(ar ? "yyyy-MM-dd HH:mm" : "dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            CustomerName = "Walk-in Customer",
            PaymentMode = ur ? "نقد" : "Cash",
            PaymentModeAr = "المدفوع (نقدي)",
            // Same tax block as the real receipt: seller VAT/CR + VAT-Exc/VAT/VAT-Incl.
            SubTotalDisplay = M(130m), DiscountDisplay = M(10m),
            TaxableDisplay = M(104.35m), TaxDisplay = M(15.65m), NetTotalDisplay = M(120m),
            AmountPaidDisplay = M(150m), ChangeDisplay = M(30m),
            FooterText = footer ?? "",
            SellerVat = vat ?? "", SellerCrn = cr ?? "",
            TaxIdLine = string.Join("   ", new[] { isStd ? "VAT No: " + vat : "", string.IsNullOrWhiteSpace(cr) ? "" : "CR: " + cr }.Where(x => x.Length > 0)),
            InvoiceTitleAr = isStd ? "فاتورة ضريبية مبسطة" : "",
            InvoiceTitleEn = isStd ? "Simplified Tax Invoice" : "",
            VatLabelEn = isStd ? "VAT 15%" : "Tax",
            VatLabelAr = "ضريبة القيمة المضافة 15%",
            QrCaption = isStd ? "Scan to verify with ZATCA" : (ur ? "انوائس کی تفصیل کے لیے اسکین کریں" : "Scan for invoice details")
        };
        var lines = new List<ThermalInvoiceLineDto>
        {
            new() { ItemName = ar ? "Pepsi 330ml بيبسي" : "Pepsi 330ml", QtyDisplay = "2", UnitPriceDisplay = "5.00", LineTotalDisplay = "10.00", UnitPriceExVatDisplay = "4.35", VatDisplay = "1.30" },
            new() { ItemName = ar  ? "Basmati Rice 5kg أرز" :
                                ur ? "چاول 5 کلو" : "Basmati Rice 5kg",
                    QtyDisplay = "1", UnitPriceDisplay = "45.00", LineTotalDisplay = "45.00", UnitPriceExVatDisplay = "39.13", VatDisplay = "5.87" },
            new() { ItemName = "USB-C Charger 25W",
                    QtyDisplay = "1", UnitPriceDisplay = "75.00", LineTotalDisplay = "75.00", UnitPriceExVatDisplay = "65.22", VatDisplay = "9.78" }
        };
        return (header, lines);
    }

    public Task OpenCashDrawerAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>Reads the single thermal-receipt language setting: "English" | "Arabic" | "Urdu".
    /// Falls back to the legacy UseUrduInvoice checkbox so an upgraded install keeps its choice.</summary>
    public static async Task<string> GetThermalInvoiceLanguageAsync(ISystemSettingsApiClient settingsApi, CancellationToken ct = default)
    {
        var v = await settingsApi.GetValueAsync("General.ThermalInvoiceLanguage", ct);
        // A stored value is accepted only if the current brand offers that language.
        if (v != null && AppBrand.ThermalInvoiceLanguages.Contains(v)) return v;
        // The legacy flag is consulted only when the new setting is blank and Urdu is allowed for
        // the brand.
        if (string.IsNullOrWhiteSpace(v) && AppBrand.ThermalInvoiceLanguages.Contains(nameof(ThermalLanguage.Urdu))
            && await settingsApi.GetValueAsync("General.UseUrduInvoice", ct) == "true")
            return nameof(ThermalLanguage.Urdu);
        // Falls back to the brand's first listed language.
        return AppBrand.ThermalInvoiceLanguages[0];
    }

    private async Task<(string Template, ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines, byte[]? Logo)> BuildReportDataAsync(ReceiptData receipt, ZatcaInvoicePrintInfoDto? zatca, CancellationToken ct)
    {
        var businessName = await _settingsApi.GetValueAsync("General.BusinessName", ct) ?? "ArabianPOS";
        var businessAddress = await _settingsApi.GetValueAsync("General.BusinessAddress", ct) ?? string.Empty;
        var businessPhone = await _settingsApi.GetValueAsync("General.BusinessPhone", ct) ?? string.Empty;
        var footerText = await _settingsApi.GetValueAsync("General.ReceiptFooterText", ct) ?? string.Empty;
        var currencySymbol = await _settingsApi.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";
        // Only the exact string "true" turns the logo on.
        var includeLogo = await _settingsApi.GetValueAsync("General.IncludeLogoOnInvoice", ct) == "true";
        var logoBase64 = includeLogo ? await _settingsApi.GetValueAsync("General.LogoBase64", ct) : null;

        var language = await GetThermalInvoiceLanguageAsync(_settingsApi, ct);
        var useUrdu = language == nameof(ThermalLanguage.Urdu);
        var useArabic = language == nameof(ThermalLanguage.Arabic);

        // The localized business name/address replace the defaults (Arabic falls back to the ZATCA
        // seller name); in Arabic the original name becomes the secondary header line.
        var secondaryBrand = businessName;
        if (useUrdu)
        {
            var urduBrand = await _settingsApi.GetValueAsync("General.BusinessNameUrdu", ct);
            var urduBrandAddress = await _settingsApi.GetValueAsync("General.BusinessAddressUrdu", ct);
            if (!string.IsNullOrWhiteSpace(urduBrand)) businessName = urduBrand;
            if (!string.IsNullOrWhiteSpace(urduBrandAddress)) businessAddress = urduBrandAddress;
        }
        if (useArabic)
        {
            var arBrand = await _settingsApi.GetValueAsync("General.BusinessNameArabic", ct);
            var arAddress = await _settingsApi.GetValueAsync("General.BusinessAddressArabic", ct);
            // Without a stored Arabic name, the ZATCA seller name is used. Otherwise the default
            // name stays.
            if (string.IsNullOrWhiteSpace(arBrand)) arBrand = zatca?.SellerNameAr;
            if (!string.IsNullOrWhiteSpace(arBrand)) businessName = arBrand;
            if (!string.IsNullOrWhiteSpace(arAddress)) businessAddress = arAddress;
        }

        var basicHeader = new ThermalInvoiceHeaderDto
        {
            BusinessName = businessName,
            BusinessNameSecondary = useArabic && secondaryBrand != businessName ? secondaryBrand : string.Empty,
            Address = businessAddress,
            Phone = businessPhone,
            InvoiceNo = receipt.InvoiceNo,
            InvoiceDateDisplay = receipt.InvoiceDate.ToString(useArabic ? "yyyy-MM-dd HH:mm" : "dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            CustomerName = receipt.CustomerName,
            PaymentMode = receipt.PaymentParts is { Count: > 0 }
                ? string.Join(" + ", receipt.PaymentParts.Select(p =>
                    (useUrdu ? TranslatePaymentMode(p.Mode) : p.Mode) + " " + p.Amount.ToString("N2")))
                : (useUrdu ? TranslatePaymentMode(receipt.PaymentMode) : receipt.PaymentMode),
            PaymentModeAr = "المدفوع (" + (receipt.PaymentParts is { Count: > 0 }
                ? string.Join(" + ", receipt.PaymentParts.Select(p => TranslatePaymentModeArabic(p.Mode) + " " + p.Amount.ToString("N2")))
                : TranslatePaymentModeArabic(receipt.PaymentMode)) + ")",
            SubTotalDisplay = FormatMoney(receipt.SubTotal, currencySymbol),
            DiscountDisplay = FormatMoney(receipt.Discount, currencySymbol),
            TaxDisplay = FormatMoney(receipt.Tax, currencySymbol),
            TaxableDisplay = FormatMoney(receipt.NetTotal - receipt.Tax, currencySymbol),
            NetTotalDisplay = FormatMoney(receipt.NetTotal, currencySymbol),
            AmountPaidDisplay = FormatMoney(receipt.AmountPaid, currencySymbol),
            ChangeDisplay = FormatMoney(receipt.Change, currencySymbol),
            FooterText = footerText,
            QrCaption = zatca?.ZatcaStatus == "Plain"
                ? (useUrdu ? "انوائس کی تفصیل کے لیے اسکین کریں" : "Scan for invoice details")
                : (useUrdu ? "زاٹکا سے تصدیق کے لیے اسکین کریں" : "Scan to verify with ZATCA"),
        };
        // Tax id line under the header: seller VAT/CR/NTN — fetched from the ZATCA / FBR
        // settings when the loaded data is hollow (the simplified/concise path leaves those
        // blocks empty) so the block shows up.
        var (sVat, sCr, sNtn) = await SellerTaxIdsAsync(zatca, ct);
        basicHeader.SellerVat = sVat;
        basicHeader.SellerCrn = sCr;
        basicHeader.TaxIdLine = string.Join("   ", new[]
        {
            string.IsNullOrWhiteSpace(sVat) ? "" : (useUrdu ? "ٹیکس نمبر: " : "VAT No: ") + sVat,
            string.IsNullOrWhiteSpace(sCr) ? "" : "CR: " + sCr,
            string.IsNullOrWhiteSpace(sNtn) ? "" : "NTN: " + sNtn,
        }.Where(s => s.Length > 0));

        // ZATCA Standard / Simplified tax invoice: titles, VAT labels and VAT totals.
        if (zatca != null && !string.IsNullOrWhiteSpace(zatca.SellerVat))
        {
            basicHeader.InvoiceTitleAr = zatca.IsStandard ? "فاتورة ضريبية" : "فاتورة ضريبية مبسطة";
            basicHeader.InvoiceTitleEn = zatca.IsStandard ? "Tax Invoice" : "Simplified Tax Invoice";
            // Zero-rated lines are ignored. The rate is named only when exactly one positive rate
            // is present: all lines at 15 give "VAT 15%", while 15 and 5 together give just "VAT".
            var rates = zatca.Lines.Where(l => l.VatPct > 0).Select(l => l.VatPct).Distinct().ToList();
            var ratePart = rates.Count == 1 ? $" {rates[0]:0.##}%" : string.Empty;
            basicHeader.VatLabelEn = "VAT" + ratePart;
            basicHeader.VatLabelAr = "ضريبة القيمة المضافة" + ratePart;
            basicHeader.TaxableDisplay = FormatMoney(zatca.TaxableTotal, currencySymbol);
            basicHeader.TaxDisplay = FormatMoney(zatca.VatTotal, currencySymbol);
            basicHeader.NetTotalDisplay = FormatMoney(zatca.TotalWithVat, currencySymbol);
            // Shows the pre-discount amount, taxable total plus discount.
            basicHeader.SubTotalDisplay = FormatMoney(zatca.TaxableTotal + zatca.DiscountTotal, currencySymbol);
            if (!string.IsNullOrWhiteSpace(zatca.BuyerVat))
                basicHeader.CustomerName = receipt.CustomerName + Environment.NewLine + "VAT: " + zatca.BuyerVat;
        }

        // Titles supplied with the receipt override the invoice titles.
        if (receipt.TitleEn != null) basicHeader.InvoiceTitleEn = receipt.TitleEn;
        if (receipt.TitleAr != null) basicHeader.InvoiceTitleAr = receipt.TitleAr;

        // Duplicate line ids keep only the first VAT row.
        var vatLines = zatca?.Lines.GroupBy(l => l.SalesInvoiceLineId)
            .ToDictionary(g => g.Key, g => g.First()) ?? new();
        var basicLines = receipt.Lines.Select(l =>
        {
            var line = new ThermalInvoiceLineDto
            {
                ItemName = BuildItemNameWithBatch(l, useUrdu, useArabic),
                QtyDisplay = l.Qty.ToString("0.###"),
                UnitPriceDisplay = l.UnitPrice.ToString("N2"),
                LineTotalDisplay = l.LineTotal.ToString("N2"),
            };
            // Lines without an id or a matching VAT row get no ex-VAT or VAT columns.
            if (l.SalesInvoiceLineId is int li && vatLines.TryGetValue(li, out var vl))
            {
                line.UnitPriceExVatDisplay = vl.UnitPriceExVat.ToString("N2");
                line.VatDisplay = vl.VatAmount.ToString("N2");
                line.Linevat = line.VatDisplay;
            }
            return line;
        }).ToList();

        // A missing, comma-less or malformed logo yields null, and the receipt prints without a
        // logo.
        var logoBytes = DecodeDataUri(logoBase64);
        var templateFile = language switch
        {
            nameof(ThermalLanguage.Urdu) => "ThermalInvoice80mm_Urdu.frx",
            nameof(ThermalLanguage.Arabic) => "ThermalInvoice80mm_Arabic.frx",
            _ => "ThermalInvoice80mm.frx",
        };

        return (templateFile, basicHeader, basicLines, logoBytes);
    }

    private static string FormatMoney(decimal value, string symbol) => $"{symbol} {value:N2}";

    /// <summary>Appends batch and expiry date info to item name if present.</summary>
    private static string BuildItemNameWithBatch(ReceiptLine line, bool useUrdu, bool useArabic = false)
    {
        // Items without a batch keep their plain name and never show an expiry date.
        if (string.IsNullOrWhiteSpace(line.BatchNo))
            return line.ItemName;

        var batchLabel = useUrdu ? "بیچ" : (useArabic ? "تشغيلة" : "Batch");
        var expiryLabel = useUrdu ? "میعاد" : (useArabic ? "انتهاء" : "Exp");
        // Expiry is printed as month and two-digit year.
        var batchPart = line.ExpiryDate.HasValue
            ? $" ({batchLabel} {line.BatchNo}, {expiryLabel} {line.ExpiryDate:MM/yy})"
            : $" ({batchLabel} {line.BatchNo})";

        return line.ItemName + batchPart;
    }

    /// <summary>
    /// Unlisted modes print unchanged. This map has no "Bank" or "Cheque", so those stay in English
    /// on Urdu receipts.
    /// </summary>
    private static string TranslatePaymentMode(string mode) => mode switch
    {
        "Cash" => "نقد",
        "Card" => "کارڈ",
        "UpiQr" => "یو پی آئی / کیو آر",
        "Wallet" => "والٹ",
        "Credit" => "کریڈٹ",
        "Split" => "تقسیم شدہ ادائیگی",
        _ => mode
    };

    private static string TranslatePaymentModeArabic(string mode) => mode switch
    {
        "Cash" => "نقدي",
        "Card" => "بطاقة / مدى",
        "Bank" => "تحويل بنكي",
        "UpiQr" => "رمز QR",
        "Wallet" => "محفظة",
        "Credit" => "آجل",
        "Split" => "دفع مجزأ",
        "Cheque" => "شيك",
        _ => mode
    };

    private static byte[]? DecodeDataUri(string? dataUri)
    {
        if (string.IsNullOrWhiteSpace(dataUri)) return null;
        // Only the text after the first comma is decoded. Bare base64 with no comma prefix returns
        // null.
        var idx = dataUri.IndexOf(',');
        if (idx < 0) return null;
        try { return Convert.FromBase64String(dataUri[(idx + 1)..]); }
        catch (FormatException) { return null; }
    }

    private static void PrintImage(string printerName, Bitmap receiptImage, string jobName,
        int paperWidthHundredths = PaperWidthHundredthsOfInch)
    {
        // Height in hundredths of an inch, to keep the paper as long as the receipt.
        var heightHundredths = (int)Math.Ceiling(receiptImage.Height / (double)ExportDpi * 100.0);
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        document.DocumentName = jobName;
        // Paper is never shorter than one inch (100 hundredths), even for a very short image.
        document.DefaultPageSettings.PaperSize = new PaperSize("Receipt", paperWidthHundredths, Math.Max(heightHundredths, 100));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            // With no Graphics the page is left blank rather than failing the print.
            if (e.Graphics is null) return;
            var area = e.PageSettings.PrintableArea;
            // Scale to the PRINTABLE area (square pixels), never stretch an independent X and Y:
            // printable area is narrower than the doc width because the printer adds hardware
            // margins. Distinct X/Y stretch factors would render the logo elliptical.
            double width = area.Width > 0 ? Math.Min(area.Width, paperWidthHundredths) : paperWidthHundredths;
            // If the driver reports no printable height, the computed paper length is used
            // instead.
            double height = area.Height > 0 ? area.Height : heightHundredths;
            var aspect = receiptImage.Width / (double)receiptImage.Height;
            var drawW = width;
            var drawH = drawW / aspect;
            if (drawH > height) { drawH = height; drawW = drawH * aspect; }
            var x = area.X + (width - drawW) / 2;            // centre horizontally
            var y = area.Y;                                  // always print top-down from the top
            e.Graphics.DrawImage(receiptImage, (float)x, (float)y, (float)drawW, (float)drawH);
            // One page only. The paper length was sized to the whole image, so the receipt is
            // never split.
            e.HasMorePages = false;
        };
        // Print runs the PrintPage handler before it returns. The caller disposes the bitmap only
        // after this, so the image stays alive while it is drawn.
        document.Print();
    }
}
