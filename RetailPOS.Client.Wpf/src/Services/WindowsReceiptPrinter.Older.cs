using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Reporting.Designs;
using RetailPOS.Reporting.Templates;
using ThermalReceipt = RetailPOS.Reporting.Templates.ThermalReceiptBuilder;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Renders the receipt with <see cref="ThermalReceiptBuilder"/> (with an embedded ZATCA QR)
/// and submits it straight to the Windows spooler via GDI+/PrintDocument, sized to the
/// receipt paper width. No preview window — one tap = one job.
/// </summary>
public class WindowsReceiptPrinter : IReceiptPrinter
{
    private readonly ILocalPrinterSettingsService _printerSettings;
    private readonly IServiceScopeFactory _scopes;

    /// <summary>80mm paper in hundredths of an inch — the paper-size unit the Windows print spooler works in.</summary>
    private const int PaperWidthHundredthsOfInch = 315;

    /// <summary>58mm paper in the same hundredths-of-an-inch unit.</summary>
    private const int PaperWidth58HundredthsOfInch = 228;

    /// <summary>The resolution the receipt bitmap is rendered at.</summary>
    private const int ExportDpi = 300;

    /// <summary>
    /// These three clients are set fresh for each job inside the print lock, and they come from a
    /// scope that is disposed when the job ends. They are only usable while PrintReceiptAsync is
    /// running, so other code should not read them outside a job.
    /// </summary>
    private ISystemSettingsApiClient _settingsApi = null!;
    private IZatcaApiClient _zatcaApi = null!;
    private IFbrApiClient? _fbrApi;
    private readonly SemaphoreSlim _printLock = new SemaphoreSlim(1, 1);

    public WindowsReceiptPrinter(ILocalPrinterSettingsService printerSettings, IServiceScopeFactory scopes)
    {
        _printerSettings = printerSettings;
        _scopes = scopes;
    }

    /// <summary>
    /// Pure config lookup — true when a receipt printer is assigned and installed.
    /// </summary>
    public Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().ReceiptPrinterName;
        return Task.FromResult(!string.IsNullOrWhiteSpace(printerName) && _printerSettings.GetInstalledPrinterNames().Contains(printerName));
    }

    /// <summary>
    /// The sequential GDI+/PrintDocument spooler handoff — one job at a time, guarded by
    /// a semaphore, in case PrintReceiptAsync fires in quick succession.
    /// </summary>
    public async Task PrintReceiptAsync(ReceiptData receipt, CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().ReceiptPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("No receipt printer configured for this terminal. Set one in Settings -> Printer Settings.");

        // The printer-name check runs before the lock is taken, so a terminal with no printer
        // fails at once instead of queueing. If the token is cancelled while waiting here, the
        // call throws before any work starts.
        await _printLock.WaitAsync(ct);
        try
        {
            // A fresh scope per job, so the scoped API clients live exactly as long as this print.
            using var scope = _scopes.CreateScope();
            // Every later step reads these fields, so they must be assigned before
            // BuildReceiptImageAsync runs.
            _settingsApi = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            _zatcaApi = scope.ServiceProvider.GetRequiredService<IZatcaApiClient>();
            // GetService rather than GetRequiredService, so a build without FBR support still
            // prints; SellerTaxIdsAsync simply skips the NTN.
            _fbrApi = scope.ServiceProvider.GetService<IFbrApiClient>();
            var designs = scope.ServiceProvider.GetService<IPrintDesignApiClient>();
            using var render = await BuildReceiptImageAsync(receipt, designs, ct);
            PrintImage(printerName!, render.Image, $"Receipt {receipt.InvoiceNo}", render.PaperWidth);
        }
        finally
        {
            _printLock.Release();
        }
    }

    /// <summary>
    /// Renders one thermal receipt — the active customizable ThermalDesign (with its live
    /// ZATCA QR) when configured, else the embedded thermal templates — and returns it with
    /// the paper width.
    /// </summary>
    private async Task<RenderedReceipt> BuildReceiptImageAsync(
        ReceiptData receipt, IPrintDesignApiClient? designs, CancellationToken ct)
    {
        ZatcaInvoicePrintInfoDto? zatca = null;
        // Any error from the ZATCA lookup is swallowed, so the receipt still prints, only without
        // a QR code. When the receipt has no SalesInvoiceId, no call is made at all.
        try { if (receipt.SalesInvoiceId is int id) zatca = await _zatcaApi.GetInvoicePrintInfoAsync(id, ct); } catch { }

        var (templateFileName, header, lines, logoBytes) = await BuildReportDataAsync(receipt, zatca, ct);
        // The store's customized layout whenever one is saved.
        var design = await LoadThermalDesignAsync(designs, ct);
        if (design != null)
        {
            try
            {
                var qr = zatca?.QrBase64;
                var lang = LanguageOf(templateFileName);
                // Cancelling the token stops this task only if it hasn't started yet; a render
                // already running finishes and its exception is caught below.
                var render = await Task.Run(() => ThermalReceipt.BuildReceiptImage(design, lang, header, lines, logoBytes, qr), ct);
                // The 58mm width is used only when the design says exactly 58; any other value
                // prints at 80mm.
                return new RenderedReceipt(render, design.EffectivePaperWidthMm == 58 ? PaperWidth58HundredthsOfInch : PaperWidthHundredthsOfInch);
            }
            catch
            {
                // Any failure falls back to the embedded template — printing itself
                // never breaks just because a layout can't be rendered.
            }
        }

        var qrBase64 = zatca?.QrBase64;

        // Render the receipt to a bitmap off the caller's thread.
        var paperWidthHundredths = PaperWidthHundredthsOfInch;
        // The embedded template always prints at 80mm width, whatever paper the design would have
        // chosen.
        var image = await Task.Run(() => ThermalReceipt.BuildReceiptImage(templateFileName, header, lines, logoBytes, qrBase64), ct);
        return new RenderedReceipt(image, paperWidthHundredths);
    }

    /// <summary>
    /// Maps the template name back to a language. These strings must match the file names chosen in
    /// BuildReportDataAsync, or Arabic and Urdu designs will render in English.
    /// </summary>
    private static RetailPOS.Reporting.Designs.ThermalLanguage LanguageOf(string templateFileName) => templateFileName switch
    {
        "ThermalInvoice80mm_Arabic.frx" => RetailPOS.Reporting.Designs.ThermalLanguage.Arabic,
        "ThermalInvoice80mm_Urdu.frx" => RetailPOS.Reporting.Designs.ThermalLanguage.Urdu,
        _ => RetailPOS.Reporting.Designs.ThermalLanguage.English,
    };

    /// <summary>Public language picker for thermal renders.</summary>
    public static async Task<RetailPOS.Reporting.Designs.ThermalLanguage> GetThermalLanguageAsync(
        ISystemSettingsApiClient settingsApi, CancellationToken ct = default)
        => await GetThermalInvoiceLanguageAsync(settingsApi, ct) switch
        {
            "Arabic" => RetailPOS.Reporting.Designs.ThermalLanguage.Arabic,
            "Urdu" => RetailPOS.Reporting.Designs.ThermalLanguage.Urdu,
            _ => RetailPOS.Reporting.Designs.ThermalLanguage.English,
        };

    /// <summary>
    /// Loads the store's customizable ThermalReceipt design. Null if no design is saved
    /// or it can't be loaded — callers fall back to the embedded thermal templates.
    /// </summary>
    public static async Task<ThermalDesign?> LoadThermalDesignAsync(IPrintDesignApiClient? designs, CancellationToken ct = default)
    {
        if (designs == null) return null;
        try
        {
            // Only the default design stored under the "ThermalReceipt" key is used. A missing
            // definition or JSON that fails to parse gives null.
            var d = await designs.GetDefaultAsync("ThermalReceipt", ct);
            return d == null ? null : ThermalDesign.FromJson(d.DefinitionJson);
        }
        catch { return null; }
    }

    /// <summary>Sample receipt header + lines for rendering a thermal-preview bitmap.</summary>
    public static (ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines) SampleReceipt(
        ThermalLanguage language, string currency, string nameEn, string nameAr, string address,
        string phone, string footer, string vat, string cr)
    {
        // The sample figures are meant to add up: 130 - 10 = 120 net, and 120 / 1.15 gives 104.35
        // taxable plus 15.65 VAT. Paying 150 leaves 30 change.
        string M(decimal v) => FormatMoney(v, currency);
        var ur = language == ThermalLanguage.Urdu;
        var isAr = language == ThermalLanguage.Arabic;
        // A blank VAT number turns the sample into a plain receipt, with no tax titles and a
        // generic QR caption.
        var zatca = !string.IsNullOrWhiteSpace(vat);
        var en = string.IsNullOrWhiteSpace(nameEn) ? "QuadeLia" : nameEn;
        var header = new ThermalInvoiceHeaderDto
        {
            BusinessName = (ur || isAr) && !string.IsNullOrWhiteSpace(nameAr) ? nameAr : en,
            BusinessNameSecondary = isAr && !string.IsNullOrWhiteSpace(nameAr) ? en : "",
            Address = address ?? "", Phone = phone ?? "",
            InvoiceNo = "INV-0001",
            InvoiceDateDisplay = DateTime.Now.ToString(isAr ? "yyyy-MM-dd HH:mm" : "dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            CustomerName = "Walk-in Customer",
            PaymentMode = ur ? "نقد" : "Cash",
            PaymentModeAr = "المدفوع (نقدي)",
            SubTotalDisplay = M(130), DiscountDisplay = M(10),
            TaxableDisplay = M(104.35m), TaxDisplay = M(15.65m), NetTotalDisplay = M(120),
            AmountPaidDisplay = M(150), ChangeDisplay = M(30),
            FooterText = footer ?? "", SellerVat = vat ?? "", SellerCrn = cr ?? "",
            TaxIdLine = string.Join("   ", new[] { zatca ? "VAT No: " + vat : "", string.IsNullOrWhiteSpace(cr) ? "" : "CR: " + cr }.Where(x => x.Length > 0)),
            InvoiceTitleAr = zatca ? "فاتورة ضريبية مبسطة" : "",
            InvoiceTitleEn = zatca ? "Simplified Tax Invoice" : "",
            VatLabelEn = zatca ? "VAT 15%" : "Tax", VatLabelAr = "ضريبة القيمة المضافة 15%",
            QrCaption = zatca ? "Scan to verify with ZATCA" : (ur ? "انوائس کی تفصیل کے لیے اسکین کریں" : "Scan for invoice details"),
        };
        var lines = new List<ThermalInvoiceLineDto>
        {
            new() { ItemName = isAr ? "Pepsi 330ml بيبسي" : "Pepsi 330ml", QtyDisplay = "2", UnitPriceDisplay = "5.00", LineTotalDisplay = "10.00" },
            new() { ItemName = isAr ? "Basmati Rice 5kg أرز" : (ur ? "چاول 5 کلو" : "Basmati Rice 5kg"), QtyDisplay = "1", UnitPriceDisplay = "45.00", LineTotalDisplay = "45.00" },
            new() { ItemName = "USB-C Charger 25W", QtyDisplay = "1", UnitPriceDisplay = "75.00", LineTotalDisplay = "75.00" },
        };
        return (header, lines);
    }

    /// <summary>
    /// No-op — kept to satisfy <see cref="IReceiptPrinter"/>'s surface.
    /// </summary>
    public Task OpenCashDrawerAsync(CancellationToken ct = default) => Task.CompletedTask;

    // =====================================================================
    // Report-data building
    // =====================================================================

    /// <summary>Resolves the configured thermal invoice language, falling back to the legacy Urdu flag and then the brand's first language.</summary>
    public static async Task<string> GetThermalInvoiceLanguageAsync(ISystemSettingsApiClient settingsApi, CancellationToken ct = default)
    {
        var value = await settingsApi.GetValueAsync("General.ThermalInvoiceLanguage", ct);
        // A stored language is used only if the brand lists it; anything else falls through to the
        // legacy handling below.
        if (value != null && AppBrand.ThermalInvoiceLanguages.Contains(value))
            return value;
        // Legacy shape: with no language set, the old UseUrduInvoice "true" flag selects Urdu.
        var hasUrduLines = string.IsNullOrWhiteSpace(value) && AppBrand.ThermalInvoiceLanguages.Contains("Urdu");
        if (hasUrduLines)
            hasUrduLines = await settingsApi.GetValueAsync("General.UseUrduInvoice", ct) == "true";
        // The brand list must hold at least one language, or indexing it here throws.
        return hasUrduLines ? "Urdu" : AppBrand.ThermalInvoiceLanguages[0];
    }

    private async Task<(string TemplateFileName, ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines, byte[]? LogoBytes)>
        BuildReportDataAsync(ReceiptData receipt, ZatcaInvoicePrintInfoDto? zatca, CancellationToken ct)
    {
        var businessName = await _settingsApi.GetValueAsync("General.BusinessName", ct) ?? "QuadeLia";
        var address = await _settingsApi.GetValueAsync("General.BusinessAddress", ct) ?? string.Empty;
        var phone = await _settingsApi.GetValueAsync("General.BusinessPhone", ct) ?? string.Empty;
        var footerText = await _settingsApi.GetValueAsync("General.ReceiptFooterText", ct) ?? string.Empty;
        var currencySymbol = await _settingsApi.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";
        // Only the exact string "true" turns the logo on.
        var includeLogo = await _settingsApi.GetValueAsync("General.IncludeLogoOnInvoice", ct) == "true";
        var logoDataUri = includeLogo ? await _settingsApi.GetValueAsync("General.LogoBase64", ct) : null;
        var language = await GetThermalInvoiceLanguageAsync(_settingsApi, ct);
        var useUrdu = language == "Urdu";
        var useArabic = language == "Arabic";

        // The name is captured before any localised override, so the Arabic layout can still show
        // the English name as a second line.
        var englishName = businessName;
        if (useUrdu)
        {
            var urduName = await _settingsApi.GetValueAsync("General.BusinessNameUrdu", ct);
            var urduAddress = await _settingsApi.GetValueAsync("General.BusinessAddressUrdu", ct);
            if (!string.IsNullOrWhiteSpace(urduName)) businessName = urduName;
            if (!string.IsNullOrWhiteSpace(urduAddress)) address = urduAddress;
        }
        if (useArabic)
        {
            // The dedicated Arabic name wins; the ZATCA seller Arabic name is the
            // fallback when none is typed.
            var arabicName = await _settingsApi.GetValueAsync("General.BusinessNameArabic", ct);
            var arabicAddress = await _settingsApi.GetValueAsync("General.BusinessAddressArabic", ct);
            // A typed Arabic name wins. Otherwise the Arabic seller name from the ZATCA snapshot
            // is used, and if both are blank the English name stays.
            var sellerAr = string.IsNullOrWhiteSpace(arabicName) ? zatca?.SellerNameAr : arabicName;
            if (!string.IsNullOrWhiteSpace(sellerAr)) businessName = sellerAr;
            if (!string.IsNullOrWhiteSpace(arabicAddress)) address = arabicAddress;
        }

        var header = new ThermalInvoiceHeaderDto
        {
            BusinessName = businessName,
            BusinessNameSecondary = useArabic && englishName != businessName ? englishName : string.Empty,
            Address = address,
            Phone = phone,
            InvoiceNo = receipt.InvoiceNo,
            InvoiceDateDisplay = receipt.InvoiceDate.ToString(useArabic ? "yyyy-MM-dd HH:mm" : "dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            CustomerName = receipt.CustomerName,
            PaymentMode = receipt.PaymentParts is { Count: > 0 } parts
                ? string.Join(" + ", parts.Select(p => $"{(useUrdu ? TranslatePaymentMode(p.Mode) : p.Mode)} {p.Amount:N2}"))
                : (useUrdu ? TranslatePaymentMode(receipt.PaymentMode) : receipt.PaymentMode),
            PaymentModeAr = "المدفوع (" + (receipt.PaymentParts is { Count: > 0 } ap
                ? string.Join(" + ", ap.Select(p => $"{TranslatePaymentModeArabic(p.Mode)} {p.Amount:N2}"))
                : TranslatePaymentModeArabic(receipt.PaymentMode)) + ")",
            SubTotalDisplay = FormatMoney(receipt.SubTotal, currencySymbol),
            DiscountDisplay = FormatMoney(receipt.Discount, currencySymbol),
            TaxDisplay = FormatMoney(receipt.Tax, currencySymbol),
            TaxableDisplay = FormatMoney(receipt.NetTotal - receipt.Tax, currencySymbol),
            NetTotalDisplay = FormatMoney(receipt.NetTotal, currencySymbol),
            AmountPaidDisplay = FormatMoney(receipt.AmountPaid, currencySymbol),
            ChangeDisplay = FormatMoney(receipt.Change, currencySymbol),
            FooterText = footerText,
            QrCaption = zatca?.ZatcaStatus == "Plain" ? (useUrdu ? "انوائس کی تفصیل کے لیے اسکین کریں" : "Scan for invoice details") : (useUrdu ? "زاٹکا سے تصدیق کے لیے اسکین کریں" : "Scan to verify with ZATCA"),
        };

        // Seller registration numbers: VAT, CR and (where applicable) NTN, each labelled on one line.
        var (vat, cr, ntn) = await SellerTaxIdsAsync(zatca, ct);
        header.SellerVat = vat;
        header.SellerCrn = cr;
        // Blank numbers are dropped and the rest are joined with three spaces. For example, VAT
        // 300000000000003 with no CR gives just "VAT No: 300000000000003".
        header.TaxIdLine = string.Join("   ", new[]
        {
            string.IsNullOrWhiteSpace(vat) ? "" : (useUrdu ? "ٹیکس نمبر: " : "VAT No: ") + vat,
            string.IsNullOrWhiteSpace(cr) ? "" : "CR: " + cr,
            string.IsNullOrWhiteSpace(ntn) ? "" : "NTN: " + ntn,
        }.Where(s => s.Length > 0));

        // The ZATCA totals below replace the receipt's own figures only when the snapshot carries
        // a seller VAT number.
        if (zatca != null && !string.IsNullOrWhiteSpace(zatca.SellerVat))
        {
            // The VAT label carries the rate only when every taxed line shares one single rate.
            header.InvoiceTitleAr = zatca.IsStandard ? "فاتورة ضريبية" : "فاتورة ضريبية مبسطة";
            header.InvoiceTitleEn = zatca.IsStandard ? "Tax Invoice" : "Simplified Tax Invoice";
            // Zero-rated lines are left out. For example, rates {15, 15} give " 15%", {5, 15} give
            // no suffix, and an all-zero invoice also gives no suffix.
            var rates = zatca.Lines.Where(l => l.VatPct > 0).Select(l => l.VatPct).Distinct().ToList();
            var suffix = rates.Count == 1 ? $" {rates[0]:0.##}%" : string.Empty;
            header.VatLabelEn = $"VAT{suffix}";
            header.VatLabelAr = $"ضريبة القيمة المضافة{suffix}";
            header.TaxableDisplay = FormatMoney(zatca.TaxableTotal, currencySymbol);
            header.TaxDisplay = FormatMoney(zatca.VatTotal, currencySymbol);
            header.NetTotalDisplay = FormatMoney(zatca.TotalWithVat, currencySymbol);
            // Pre-discount subtotal.
            header.SubTotalDisplay = FormatMoney(zatca.TaxableTotal + zatca.DiscountTotal, currencySymbol);
            // A buyer VAT number goes on a second line under the customer name.
            if (!string.IsNullOrWhiteSpace(zatca.BuyerVat))
                header.CustomerName = receipt.CustomerName + Environment.NewLine + "VAT: " + zatca.BuyerVat;
        }

        var lines = receipt.Lines.Select(l => new ThermalInvoiceLineDto
        {
            ItemName = BuildItemNameWithBatch(l, useUrdu, useArabic),
            QtyDisplay = l.Qty.ToString("0.###"),
            UnitPriceDisplay = l.UnitPrice.ToString("N2"),
            LineTotalDisplay = l.LineTotal.ToString("N2"),
        }).ToList();

        // When the logo is off, the URI is null and this returns null.
        var logoBytes = DecodeDataUri(logoDataUri);

        // One built-in template per printable language.
        var templateFileName = language switch
        {
            "Urdu" => "ThermalInvoice80mm_Urdu.frx",
            "Arabic" => "ThermalInvoice80mm_Arabic.frx",
            _ => "ThermalInvoice80mm.frx",
        };

        return (templateFileName, header, lines, logoBytes);
    }

    private static string FormatMoney(decimal value, string symbol) => $"{symbol} {value:N2}";

    /// <summary>Appends the line's batch number (and expiry, if set) to the item's name.</summary>
    private static string BuildItemNameWithBatch(ReceiptLine line, bool useUrdu, bool useArabic = false)
    {
        // With no batch the name prints unchanged. An expiry prints as month/year, for example
        // "(Batch B12, Exp 03/27)".
        if (string.IsNullOrWhiteSpace(line.BatchNo))
            return line.ItemName;
        var batchLabel = useUrdu ? "بیچ" : (useArabic ? "تشغيلة" : "Batch");
        var expLabel = useUrdu ? "میعاد" : (useArabic ? "انتهاء" : "Exp");
        var batchPart = line.ExpiryDate is { } exp
            ? $" ({batchLabel} {line.BatchNo}, {expLabel} {exp:MM/yy})"
            : $" ({batchLabel} {line.BatchNo})";
        return line.ItemName + batchPart;
    }

    /// <summary>
    /// Urdu labels for the built-in payment modes; unknown modes print as-is.
    /// </summary>
    private static string TranslatePaymentMode(string mode) => mode switch
    {
        "Cash" => "نقد",
        "Card" => "کارڈ",
        "UpiQr" => "یو پی آئی / کیو آر",
        "Wallet" => "والٹ",
        "Credit" => "کریڈٹ",
        "Split" => "تقسیم شدہ ادائیگی",
        _ => mode,
    };

    /// <summary>Arabic labels for the built-in payment modes, used for the Arabic "paid" line; unknown modes print as-is.</summary>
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
        _ => mode,
    };

    /// <summary>Decodes a "data:image/png;base64,..." URI to raw bytes, or null if the value isn't a decodable base64 data URI — a malformed value just means no logo rather than breaking the whole print.</summary>
    private static byte[]? DecodeDataUri(string? dataUri)
    {
        if (string.IsNullOrWhiteSpace(dataUri)) return null;
        // Everything after the first comma is treated as base64. A value with no comma gives no
        // logo.
        var commaIndex = dataUri.IndexOf(',');
        if (commaIndex < 0) return null;
        try
        {
            return Convert.FromBase64String(dataUri[(commaIndex + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hands the rendered receipt bitmap straight to the Windows spooler as a single-page
    /// job on a page sized to the paper width and the image's height, scaled to fit the
    /// printable area — no preview window, no dialog in the way.
    /// </summary>
    private static void PrintImage(string printerName, Bitmap receiptImage, string jobName, int paperWidthHundredths = PaperWidthHundredthsOfInch)
    {
        // Pixels divided by 300 DPI gives inches, and times 100 gives hundredths of an inch. For
        // example, a 1500 px tall image becomes a 500 (5 inch) page.
        var heightHundredths = (int)Math.Ceiling(receiptImage.Height / (double)ExportDpi * 100d);
        using var doc = new PrintDocument
        {
            PrinterSettings = { PrinterName = printerName },
            DocumentName = jobName,
        };
        // The page is always at least one inch tall, so a very short image still gets a valid
        // paper size.
        doc.DefaultPageSettings.PaperSize = new PaperSize("Receipt", paperWidthHundredths, Math.Max(heightHundredths, 100));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            var area = e.PageSettings.PrintableArea;
            // The drawing width is capped at the paper width, even if the driver reports a wider
            // printable area. A zero area from the driver falls back to the nominal sizes.
            double availableWidth = area.Width > 0f ? Math.Min(area.Width, paperWidthHundredths) : paperWidthHundredths;
            double availableHeight = area.Height > 0f ? area.Height : heightHundredths;
            var aspect = (double)receiptImage.Width / receiptImage.Height;
            var drawWidth = availableWidth;
            // The image is scaled to full width first, then shrunk to fit the height. For example,
            // a 945×3000 px image at 315 wide becomes 1000 tall, and if only 800 fits it is drawn
            // at 800×252.
            var drawHeight = drawWidth / aspect;
            if (drawHeight > availableHeight)
            {
                drawHeight = availableHeight;
                drawWidth = drawHeight * aspect;
            }
            // Any leftover width is split evenly, so a narrowed image is drawn centred.
            var x = area.X + (availableWidth - drawWidth) / 2d;
            e.Graphics.DrawImage(receiptImage, (float)x, area.Y, (float)drawWidth, (float)drawHeight);
            // Everything is drawn on one page, so a tall receipt is scaled down rather than split.
            e.HasMorePages = false;
        };
        doc.Print();
    }

    /// <summary>
    /// The record owns the bitmap. Disposing it frees the GDI+ image once the job has been spooled.
    /// </summary>
    private sealed record RenderedReceipt(Bitmap Image, int PaperWidth) : IDisposable
    {
        public void Dispose() => Image.Dispose();
    }

    /// <summary>
    /// Returns the seller's registration numbers for print: the VAT and CR from the invoice
    /// snapshot, with the ZATCA settings as fallback, and the NTN from the FBR settings on
    /// non-Arabian brands only.
    /// </summary>
    private async Task<(string Vat, string Cr, string Ntn)> SellerTaxIdsAsync(ZatcaInvoicePrintInfoDto? zatca, CancellationToken ct)
    {
        var vat = zatca?.SellerVat ?? "";
        var cr = zatca?.SellerCrn ?? "";
        // The ZATCA settings fill only the parts the snapshot left blank. If that call fails, the
        // snapshot values are kept.
        if (string.IsNullOrWhiteSpace(vat) || string.IsNullOrWhiteSpace(cr))
        {
            try
            {
                var s = await _zatcaApi.GetSettingsAsync(ct);
                if (s != null)
                {
                    if (string.IsNullOrWhiteSpace(vat)) vat = s.Vat ?? "";
                    if (string.IsNullOrWhiteSpace(cr)) cr = s.Crn ?? "";
                }
            }
            catch { /* keep whatever the snapshot had */ }
        }
        var ntn = "";
        // The NTN is added only on brands that are not Arabian and only when an FBR client is
        // registered; an FBR error leaves it blank.
        if (!AppBrand.IsArabian && _fbrApi is not null)
        {
            try
            {
                var fbr = await _fbrApi.GetSettingsAsync(ct);
                ntn = fbr?.SellerNtnOrCnic ?? "";
            }
            catch { }
        }
        // Values are trimmed so stray spaces don't affect the blank checks and labels built by the
        // caller.
        return (vat.Trim(), cr.Trim(), ntn.Trim());
    }
}
