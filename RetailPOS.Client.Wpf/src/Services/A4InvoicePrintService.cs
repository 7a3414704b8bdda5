/*
 * Turns sales and purchase invoices, quotations, credit and debit notes, delivery and
 * goods-received notes, and customer or supplier statements into A4 page images, then shows them
 * in a modal preview or sends them straight to a printer. Every document follows the same path:
 * fetch the record from its API client, get a header pre-filled with the shop's seller block plus
 * a money formatter from BuildSellerAsync, set titles, party, dates and the T1–T4 and P1–P2 total
 * rows, build numbered lines through Line and WithCodes, then choose a design with GetDesignAsync
 * and render through RenderPagesAsync. When an optional client is null, the lookup it backs is
 * skipped, and a document that cannot be built without it throws InvalidOperationException.
 * Secondary lookups (ZATCA settings, supplier, customer, product codes) swallow failures, so the
 * print still completes with blank fields.
 */
using System.Globalization;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Views.Printing;
using RetailPOS.Reporting.Designs;
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Builds sales, purchase and account documents into A4 page images and
/// shows them in the A4 preview or prints them.
/// </summary>
public class A4InvoicePrintService : IA4InvoicePrintService
{
    private readonly ISalesApiClient _salesApi;
    private readonly IPurchaseInvoiceApiClient _purchaseApi;
    /// <summary>
    /// The nullable clients come from optional constructor arguments. Members that need one of them
    /// either throw InvalidOperationException or skip that lookup when it is null.
    /// </summary>
    private readonly IQuotationApiClient? _quotationApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly IZatcaApiClient _zatcaApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly IPrintDesignApiClient _designApi;
    private readonly ICustomerApiClient? _customerApi;
    private readonly IProductApiClient? _productApi;
    private readonly IDocumentPrintApiClient? _documentApi;
    private readonly ILocalPrinterSettingsService? _printerSettings;
    private readonly IPurchaseReturnApiClient? _purchaseReturnApi;

    /// <summary>
    /// The debit note for a purchase return, with the supplier's VAT
    /// number, address, phone and code looked up where available.
    /// </summary>
    public async Task ShowDebitNoteAsync(int purchaseReturnId, CancellationToken ct = default)
    {
        // This can fail in two ways, both as InvalidOperationException: the purchase-return client
        // is absent, so no call is made, or the API returns null for the id.
        var r = await (_purchaseReturnApi ?? throw new InvalidOperationException(
                   "Debit notes cannot be printed from here.")).GetReturnDocumentAsync(purchaseReturnId, ct)
                 ?? throw new InvalidOperationException("Purchase return not found.");
        // SellerFromSettingsAsync yields a ZATCA record only when a seller VAT is configured, so
        // the seller block and the bilingual flag follow the shop's tax profile even though no
        // invoice-level ZATCA data is fetched for a return.
        var (header, bilingual, money, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        header.TitleEn        = "Debit Note";
        header.TitleAr        = "إشعار مدين";
        header.NumberLabelEn  = "Debit No.";
        header.NumberLabelAr  = "رقم الإشعار";
        header.InvoiceNo      = r.ReturnNo;
        // Invariant culture keeps the digits and separators independent of the Windows locale. The
        // same format is used for every document date in this class.
        header.DateDisplay    = r.ReturnDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // The debit note always passes the literal "Completed" as its status; SetDates copies it
        // into header.Status.
        SetDates(header, r.ReturnDate, "Completed");
        // The friendly refund text goes into both the payment box and RefundMode. RefundMode is
        // read again below to label the settlement row.
        header.PaymentDisplay = header.RefundMode = RefundModeText(r.RefundMode);
        header.OriginalInvoiceNo   = r.OriginalInvoiceNo;
        header.OriginalInvoiceDate = r.OriginalInvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The supplier's own bill number becomes the reference when present. Otherwise only the
        // reference value is blanked, and the labels are left untouched.
        if (!string.IsNullOrWhiteSpace(r.SupplierReferenceNo))
        {
            header.ReferenceLabelEn = "Supplier bill no.";
            header.ReferenceLabelAr = "رقم فاتورة المورد";
            header.ReferenceDisplay = r.SupplierReferenceNo;
        }
        else header.ReferenceDisplay = "";
        // Reason and remarks are joined with " - " after dropping blanks. For example, reason
        // "Damaged" with null remarks gives "Damaged", and two blanks give an empty string.
        header.Notes = string.Join(" - ", new[] { r.ReturnReason, r.Remarks }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        header.PartyTitleEn = "Supplier";
        header.PartyTitleAr = "المورد";
        header.PartyName    = r.SupplierName;
        // A failed supplier lookup leaves the party block with just the supplier name carried on
        // the return.
        try
        {
            var supplier = await _supplierApi.GetByIdAsync(r.SupplierId, ct);
            if (supplier is not null)
            {
                // The supplier's NtnNumber is what prints as the VAT / tax number, both in the
                // display string and in PartyVatNo.
                header.PartyVat = string.IsNullOrWhiteSpace(supplier.NtnNumber)
                    ? "" : "VAT / Tax No. " + supplier.NtnNumber;
                // Only the non-blank parts are joined, so address "12 Main St" with a blank city
                // prints just "12 Main St", with no trailing comma.
                header.PartyAddress = string.Join(", ", new[] { supplier.Address, supplier.City }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                header.PartyPhone   = supplier.Phone ?? "";
                header.PartyVatNo   = supplier.NtnNumber ?? "";
                header.PartyCode    = supplier.Code ?? "";
            }
        }
        catch
        {
            // The supplier details degrade to blank instead of failing the print.
        }
        // One product lookup is made per distinct product id. Products that cannot be found simply
        // print without barcode or item code.
        var codes = await ProductCodesAsync(r.Lines.Select(l => l.ProductId), ct);
        // The counter is captured by the projection below and incremented per line. ToList
        // enumerates the sequence once, in order, so the numbers come out 1, 2, 3…
        var no = 1;
        // Debit-note lines carry no VAT split: taxable and total are both the line Amount, VAT
        // percent and VAT are zero, and the discount is zero so no discount shows. A non-empty
        // batch number is appended, e.g. "Rice (Batch B12)".
        var lines = r.Lines.Select(l => WithCodes(Line(
            no++,
            l.BatchNo is { Length: > 0 } ? $"{l.ProductName} (Batch {l.BatchNo})" : l.ProductName,
            l.Qty, l.Unit, l.Rate, l.Amount, 0, 0, l.Amount), codes, l.ProductId, 0)).ToList();
        // The grand total and the settlement row both show the refund amount from the return, not
        // a sum of the lines.
        header.GrandEn = "Total Debit";
        header.GrandAr = "إجمالي الإشعار";
        header.GrandValue  = money(r.RefundAmount);
        header.GrandAmount = r.RefundAmount;
        (header.P1En, header.P1Ar, header.P1Value, header.P1Amount)
            = ($"Settled ({header.RefundMode})", "التسوية", money(r.RefundAmount), r.RefundAmount);
        // The debit note uses the purchase-invoice design and has no QR code.
        await ShowAsync(header, lines, logo, null, bilingual, $"Debit Note {r.ReturnNo}",
            await GetDesignAsync("PurchaseInvoice", ct));
    }

    /// <summary>
    /// Only the first six clients are required. The rest default to null, and the features that
    /// depend on them degrade as described on each member.
    /// </summary>
    public A4InvoicePrintService(ISalesApiClient salesApi,
        IPurchaseInvoiceApiClient purchaseApi,
        ISupplierApiClient supplierApi,
        IZatcaApiClient zatcaApi,
        ISystemSettingsApiClient settingsApi,
        IPrintDesignApiClient designApi,
        ICustomerApiClient? customerApi = null,
        IProductApiClient? productApi = null,
        IDocumentPrintApiClient? documentApi = null,
        ILocalPrinterSettingsService? printerSettings = null,
        IPurchaseReturnApiClient? purchaseReturnApi = null,
        IQuotationApiClient? quotationApi = null)
    {
        _quotationApi = quotationApi;
        _purchaseReturnApi = purchaseReturnApi;
        _printerSettings = printerSettings;
        _documentApi = documentApi;
        _designApi = designApi;
        _customerApi = customerApi;
        _productApi = productApi;
        _salesApi = salesApi;
        _purchaseApi = purchaseApi;
        _supplierApi = supplierApi;
        _zatcaApi = zatcaApi;
        _settingsApi = settingsApi;
    }

    /// <summary>
    /// Builds the full sales invoice data and opens the modal preview with the sales-invoice
    /// design.
    /// </summary>
    public async Task ShowSalesInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        var (header, lines, logo, qr, bilingual, title) =
            await BuildSalesAsync(salesInvoiceId, ct);
        await ShowAsync(header, lines, logo, qr, bilingual, title,
            await GetDesignAsync("SalesInvoice", ct));
    }

    /// <summary>
    /// Prints the A4 invoice straight to the configured invoice printer, with no preview or dialog —
    /// or, when none is configured, falls back to the preview window so the cashier can pick one.
    /// </summary>
    public async Task PrintSalesInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        // A null printer-settings service and a blank printer name both lead to the preview path.
        var printer = _printerSettings?.GetAssignments().InvoicePrinterName;
        if (string.IsNullOrWhiteSpace(printer))
        {
            await ShowSalesInvoiceAsync(salesInvoiceId, ct);
            return;
        }

        var (header, lines, logo, qr, bilingual, title) =
            await BuildSalesAsync(salesInvoiceId, ct);
        // This renders the same pages as the preview path, but PrintPages sends them to the named
        // printer without opening a window.
        var pages = await RenderPagesAsync(header, lines, logo, qr, bilingual,
            await GetDesignAsync("SalesInvoice", ct));
        A4PreviewWindow.PrintPages(pages, title, printer, header.InvoiceNo);
    }

    /// <summary>
    /// Returns the same sales data as the preview, converted with InvoiceDocument.FromLegacy. No
    /// design is chosen and no pages are rendered here.
    /// </summary>
    public async Task<InvoiceDocument> BuildSalesDocumentAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        var (header, lines, logo, qr, bilingual, _) =
            await BuildSalesAsync(salesInvoiceId, ct);
        return InvoiceDocument.FromLegacy(header, lines, logo, qr, bilingual);
    }

    /// <summary>
    /// The saved design for a document type, with the sales invoice's as
    /// a last fallback. Every fetch or parse failure degrades to the next option,
    /// so a broken design row never fails a print; the cashier gets the standard
    /// design instead.
    /// </summary>
    public async Task<InvoiceDesign> GetDesignAsync(string documentType,
        CancellationToken ct = default)
    {
        // Candidate order: a sales invoice tries only its own type; any other type tries its own
        // design first and then the sales-invoice design. If neither yields a design, the built-in
        // standard for the requested type is returned.
        foreach (var type in documentType == "SalesInvoice"
            ? new[] { documentType }
            : new[] { documentType, "SalesInvoice" })
        {
            try
            {
                // A missing row or blank DefinitionJson moves on to the next candidate silently;
                // only exceptions are traced.
                var saved = await _designApi.GetDefaultAsync(type, ct);
                if (saved is not null && !string.IsNullOrWhiteSpace(saved.DefinitionJson))
                {
                    var parsed = InvoiceDesign.FromJson(saved.DefinitionJson);
                    // A sales-invoice design used as fallback is adapted to
                    // the requested form; own designs are used exactly as saved.
                    return type == documentType
                        ? parsed
                        : DocumentDesigns.AdaptTo(parsed, documentType);
                }
            }
            catch (Exception ex)
            {
                // The warning is written through System.Diagnostics.Trace, and the loop continues
                // with the next candidate type.
                System.Diagnostics.Trace.TraceWarning(
                    $"Invoice design for {type} could not be loaded: {ex.Message}");
            }
        }
        // This is reached when every candidate was missing, blank or failed to load or parse.
        return DocumentDesigns.StandardFor(documentType);
    }

    public async Task ShowCreditNoteAsync(int salesReturnId, CancellationToken ct = default)
    {
        // The credit note needs the document client. A missing client or a null result ends in
        // InvalidOperationException before any header work.
        var r = await (_documentApi ?? throw new InvalidOperationException("Credit notes cannot be printed from here."))
            .GetCreditNoteAsync(salesReturnId, ct)
            ?? throw new InvalidOperationException("Sales return not found.");
        var (header, bilingual, money, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        (header.TitleEn, header.TitleAr) = DocumentDesigns.Title("CreditNote");
        (header.NumberLabelEn, header.NumberLabelAr) = ("Credit No.", "رقم الإشعار");
        // The approval state is appended to both titles, so a pending or rejected credit note
        // cannot be mistaken for a final one. Other states leave the title as it is.
        if (r.ApprovalStatus == "Pending")
        {
            header.TitleEn += " (pending approval)";
            header.TitleAr += " (بانتظار الاعتماد)";
        }
        else if (r.ApprovalStatus == "Rejected")
        {
            header.TitleEn += " (REJECTED)";
            header.TitleAr += " (مرفوض)";
        }
        header.InvoiceNo      = r.ReturnNo;
        header.DateDisplay    = r.ReturnDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // The approval status, not a fixed value, becomes header.Status for credit notes.
        SetDates(header, r.ReturnDate, r.ApprovalStatus);
        header.PaymentDisplay = header.RefundMode = RefundModeText(r.RefundMode);
        header.OriginalInvoiceNo   = r.OriginalInvoiceNo;
        header.OriginalInvoiceDate = r.OriginalInvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Without a ZATCA UUID the reference value is blanked and the labels are left as they
        // were.
        if (!string.IsNullOrWhiteSpace(r.ZatcaUuid))
        {
            (header.ReferenceLabelEn, header.ReferenceLabelAr, header.ReferenceDisplay)
                = ("ZATCA UUID", "المعرف", r.ZatcaUuid);
        }
        else header.ReferenceDisplay = "";
        header.Notes = r.Notes ?? "";

        header.PartyTitleEn = "Customer";
        header.PartyTitleAr = "العميل";
        header.PartyName    = r.CustomerName;
        // FillCustomerAsync sets PartyVatNo from the customer record. The VAT display line is
        // therefore built only after it, and only when that number is non-blank.
        await FillCustomerAsync(header, r.CustomerId, ct);
        if (!string.IsNullOrWhiteSpace(header.PartyVatNo))
            header.PartyVat = $"VAT No. {header.PartyVatNo}";

        var codes = await ProductCodesAsync(r.Lines.Select(l => l.ProductId), ct);
        var lines = new List<A4InvoiceLineDto>();
        decimal totalNet = 0, totalVat = 0;
        var no = 1;
        foreach (var l in r.Lines)
        {
            // Amount is VAT-inclusive, so the net is backed out and rounded to two places away
            // from zero. For example, 115.00 at 15% gives 100.00 net and 15.00 VAT, and 10.00 at
            // 15% gives 8.6956… → 8.70 net and 1.30 VAT.
            var net = l.TaxPct == 0 ? l.Amount : Math.Round(
                l.Amount / (1 + l.TaxPct / 100m), 2, MidpointRounding.AwayFromZero);
            // The totals are summed from the rounded per-line figures, so total net plus total VAT
            // equals the sum of line amounts exactly.
            totalNet += net;  totalVat += l.Amount - net;
            // The unit price is derived from the net: 100.00 over qty 4 gives 25.00. A zero
            // quantity prints a zero unit price instead of dividing by zero.
            var line = WithCodes(Line(no++, l.ProductName, l.Qty, l.Unit,
                l.Qty == 0 ? 0 : net / l.Qty, net, l.TaxPct, l.Amount - net, l.Amount),
                codes, l.ProductId, 0);
            // Each returned line carries its own return reason for designs that show it.
            line.Reason = l.Reason;
            lines.Add(line);
        }
        // When every taxed line shares one rate, the VAT row reads "VAT 15%"; mixed rates give
        // plain "VAT".
        var vat = VatLabel(lines.Select(x => x.VatPctDisplay));
        SetRow(header, 1, "Total excl. VAT", "الإجمالي قبل الضريبة",
            money(totalNet), totalNet);
        SetRow(header, 2, vat.En, vat.Ar, money(totalVat), totalVat);
        header.GrandEn     = "Total Credit";
        header.GrandAr     = "إجمالي الإشعار";
        // The grand total shows the server's RefundAmount rather than totalNet plus totalVat.
        header.GrandValue  = money(r.RefundAmount);
        header.GrandAmount = r.RefundAmount;
        (header.P1En, header.P1Ar, header.P1Value, header.P1Amount)
            = ($"Refunded ({header.RefundMode})", "المسترد", money(r.RefundAmount), r.RefundAmount);
        // Reported and cleared notes append " · ICV n" when an ICV is present. Waiting notes get a
        // fixed sentence, and any other status prints no line.
        header.ZatcaStatusLine = r.ZatcaStatus switch
        {
            "Reported" => $"Reported to ZATCA{(r.ZatcaIcv is { } ri ? $" · ICV {ri}" : "")}",
            "Cleared"  => $"Cleared by ZATCA{(r.ZatcaIcv is { } ri ? $" · ICV {ri}" : "")}",
            "Waiting"  => "Signed (Phase 2) - will be reported to ZATCA automatically",
            _ => "",
        };
        // The QR image comes from the credit note record itself and may be null.
        await ShowAsync(header, lines, logo, r.ZatcaQrBase64, bilingual,
            $"Credit Note {r.ReturnNo}", await GetDesignAsync("CreditNote", ct));
    }

    public async Task ShowQuotationAsync(int quotationId, CancellationToken ct = default)
    {
        var (header, lines, logo, bilingual, documentNo) =
            await BuildQuotationAsync(quotationId, ct);
        await ShowAsync(header, lines, logo, null, bilingual,
            $"Quotation {documentNo}", await GetDesignAsync("Quotation", ct));
    }

    public async Task<InvoiceDocument> BuildQuotationDocumentAsync(
        int quotationId, CancellationToken ct = default)
    {
        var (header, lines, logo, bilingual, _) =
            await BuildQuotationAsync(quotationId, ct);
        return InvoiceDocument.FromLegacy(header, lines, logo, null, bilingual);
    }

    private async Task<(A4InvoiceHeaderDto Header, List<A4InvoiceLineDto> Lines,
        byte[]? Logo, bool Bilingual, string DocumentNo)> BuildQuotationAsync(
        int quotationId, CancellationToken ct)
    {
        // Quotations need the quotation client. A missing client or a null result throws
        // InvalidOperationException.
        var q = await (_quotationApi ?? throw new InvalidOperationException("Quotations cannot be printed from here."))
            .GetByIdAsync(quotationId, ct)
            ?? throw new InvalidOperationException("That quotation no longer exists.");
        var (header, bilingual, money, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        (header.TitleEn, header.TitleAr) = DocumentDesigns.Title("Quotation");
        // A cancelled quotation gets the marker on the English title only.
        if (q.Status == "Cancelled") header.TitleEn += " (CANCELLED)";

        header.InvoiceNo   = q.QuotationNo;
        header.DateDisplay = q.QuotationDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        SetDates(header, q.QuotationDate, q.Status);
        header.PaymentDisplay = "";
        header.ReferenceLabelEn = "Valid until";
        header.ReferenceLabelAr = "صالح حتى";
        // A quotation with no expiry prints an empty "Valid until" value.
        header.ReferenceDisplay = q.ValidUntil?.ToString(
            "yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        header.ZatcaStatusLine = "";
        // The quotation's notes are placed above the shop footer. For example, notes "Prices firm"
        // with footer "Thank you" become "Prices firm\nThank you", and an empty footer leaves just
        // the notes.
        if (!string.IsNullOrWhiteSpace(q.Notes))
            header.FooterText = string.IsNullOrWhiteSpace(header.FooterText)
                ? q.Notes : q.Notes + "\n" + header.FooterText;
        header.PartyTitleEn = "Quotation For";
        header.PartyTitleAr = "عرض سعر إلى";
        header.PartyName    = q.CustomerName;
        try
        {
            // Unlike FillCustomerAsync, this lookup also builds the combined address line and uses
            // a fallback VAT source.
            var customer = _customerApi is null ? null
                : await _customerApi.GetByIdAsync(q.CustomerId, ct);
            if (customer is not null)
            {
                // CnicOrTaxNo is used only when VatNumber is null; a blank but non-null VatNumber
                // is kept and hides the VAT line.
                var vatNo = customer.VatNumber ?? customer.CnicOrTaxNo;
                header.PartyVat    = string.IsNullOrWhiteSpace(vatNo) ? "" : $"VAT No. {vatNo}";
                header.PartyVatNo  = vatNo ?? ""; header.PartyAddress = string.Join(", ",
                    new[] { customer.Address, customer.District, customer.City }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                header.PartyPhone  = customer.Phone ?? "";
                header.PartyStreet = customer.Address ?? "";
                header.PartyCity   = customer.City ?? "";
                header.PartyCode   = customer.Code ?? "";
            }
        }
        catch { }
        var codes = await ProductCodesAsync(q.Lines.Select(l => l.ProductId), ct);
        // Line numbers come from the element index, so they always run 1…n in the quotation's own
        // order.
        var lines = q.Lines.Select((l, i) =>
        {
            // VatLineCalculator works out taxable, tax and line total from quantity, unit price,
            // discount, tax rate and whether the quotation's prices include VAT. The lines show
            // its figures, while the totals below come from the quotation header.
            var lineAmounts = RetailPOS.Domain.Pricing.VatLineCalculator.Compute(
                l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, q.PricesIncludeVat);
            var taxable = lineAmounts.TaxableAmount;
            return WithCodes(Line(i + 1, l.ProductName, l.Qty, l.UnitAbbreviation,
                l.Qty == 0 ? 0 : taxable / l.Qty, taxable, l.TaxPct, lineAmounts.TaxAmount, lineAmounts.LineTotal),
                codes, l.ProductId, l.DiscountPct);
        }).ToList();
        var vat = VatLabel(lines.Select(x => x.VatPctDisplay));
        SetRow(header, 1, "Total excl. VAT", "الإجمالي قبل الضريبة",
            money(q.SubTotal), q.SubTotal);
        SetRow(header, 2, vat.En, vat.Ar, money(q.TaxAmount), q.TaxAmount);
        // The discount row appears only when it is positive. Its value is prefixed "- ", and its
        // amount is stored negated.
        if (q.DiscountAmount > 0)
            SetRow(header, 3, "Discount", "الخصم", "- " + money(q.DiscountAmount), -q.DiscountAmount);
        header.GrandValue  = money(q.NetTotal);
        header.GrandAmount = q.NetTotal;
        return (header, lines, logo, bilingual, q.QuotationNo);
    }

    /// <summary>
    /// A delivery note is the sales invoice re-titled. The ZATCA status line is cleared and the QR
    /// is dropped, while the lines and totals are kept.
    /// </summary>
    public async Task ShowDeliveryNoteAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        var (header, lines, logo, _, bilingual, _) = await BuildSalesAsync(
            salesInvoiceId, ct);
        (header.TitleEn, header.TitleAr) = DocumentDesigns.Title("DeliveryNote");
        header.ZatcaStatusLine = "";
        await ShowAsync(header, lines, logo, null, bilingual, $"Delivery Note {header.InvoiceNo}",
            await GetDesignAsync("DeliveryNote", ct));
    }

    /// <summary>
    /// The document-type string selects both the statement API call and the design that is looked
    /// up.
    /// </summary>
    public Task ShowCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
        => ShowStatementAsync("CustomerStatement", customerId, fromDate, toDate, ct);

    public Task ShowSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
        => ShowStatementAsync("SupplierStatement", supplierId, fromDate, toDate, ct);

    /// <summary>
    /// A date-ranged account statement for either party type. The running-balance handling lives
    /// in the API; here the returned lines are laid onto the invoice print's grid with the
    /// date/reference/description leading edge and the money columns, and the account totals in
    /// the aggregate rows (opening / debits / credits up top, closing balance at the foot).
    /// </summary>
    private async Task ShowStatementAsync(string documentType, int partyId,
        DateTime fromDate, DateTime toDate, CancellationToken ct)
    {
        // Statements need the document client; without it the call throws before any fetch.
        var documentApi = _documentApi ?? throw new InvalidOperationException(
            "Statements cannot be printed from here.");
        // Any document type other than "CustomerStatement" is treated as a supplier statement.
        var isCustomer = documentType == "CustomerStatement";
        var statement = isCustomer
            ? await documentApi.GetCustomerStatementAsync(partyId, fromDate, toDate, ct)
            : await documentApi.GetSupplierStatementAsync(partyId, fromDate, toDate, ct);
        if (statement is null) throw new InvalidOperationException(
            isCustomer ? "Customer not found." : "Supplier not found.");
        var (header, bilingual, money, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        (header.TitleEn, header.TitleAr) = DocumentDesigns.Title(documentType);
        // Statements have no document number. The blank InvoiceNo makes ShowAsync fall back to the
        // window title for its second name argument.
        header.InvoiceNo       = "";
        header.ReferenceDisplay = "";
        // The statement's date box shows when it was printed, as set in BuildSellerAsync.
        header.DateDisplay     = header.PrintedAt;
        header.PeriodFrom      = statement.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        header.PeriodTo        = statement.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (isCustomer) { header.PartyTitleEn = "Customer"; header.PartyTitleAr = "العميل"; }
        else            { header.PartyTitleEn = "Supplier"; header.PartyTitleAr = "المورد"; }
        header.PartyName   = statement.PartyName;
        header.PartyCode   = statement.PartyCode ?? "";
        header.PartyPhone  = statement.PartyPhone ?? "";
        header.PartyAddress = statement.PartyAddress ?? "";
        header.PartyVatNo  = statement.PartyVat ?? "";
        header.PartyVat    = string.IsNullOrWhiteSpace(statement.PartyVat)
            ? "" : $"VAT No. {statement.PartyVat}";
        // For customers, the fields from FillCustomerAsync overwrite the party code, VAT number
        // and structured address taken from the statement. The phone is filled only if the
        // statement had none, and the VAT display line is left as built above.
        if (isCustomer) await FillCustomerAsync(header, partyId, ct);

        // Statement rows fill only the ledger columns. A zero debit or credit prints as blank, but
        // the balance always prints, so a zero balance shows "0.00".
        var lines = statement.Lines.Select(l => new A4InvoiceLineDto
        {
            EntryDate   = l.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Reference   = l.Reference,
            Description = l.Description,
            Debit       = l.Debit  == 0 ? "" : l.Debit.ToString("N2", CultureInfo.InvariantCulture),
            Credit      = l.Credit == 0 ? "" : l.Credit.ToString("N2", CultureInfo.InvariantCulture),
            Balance     = l.Balance.ToString("N2", CultureInfo.InvariantCulture),
        }).ToList();

        // The aggregate rows take the API's opening, debit, credit and closing figures as they
        // are; no sums are recomputed from the lines.
        SetRow(header, 1, "Opening", "الرصيد الافتتاحي",
            money(statement.OpeningBalance), statement.OpeningBalance);
        SetRow(header, 2, "Total debit", "إجمالي المدين",
            money(statement.TotalDebit), statement.TotalDebit);
        SetRow(header, 3, "Total credit", "إجمالي الدائن",
            money(statement.TotalCredit), statement.TotalCredit);
        header.GrandEn     = "Balance";
        header.GrandAr     = "الرصيد الختامي";
        header.GrandValue  = money(statement.ClosingBalance);
        header.GrandAmount = statement.ClosingBalance;
        await ShowAsync(header, lines, logo, null, bilingual, $"Statement {statement.PartyName}",
            await GetDesignAsync(documentType, ct));
    }

    /// <summary>
    /// The shop's own identity (names, address, phone, e-mail, VAT, CR,
    /// currency and logo), taken from the same seller block the A4 prints use.
    /// </summary>
    public async Task<BillShopDto> GetBillShopAsync(CancellationToken ct = default)
    {
        // This reuses the invoice seller block so receipts and A4 prints show the same identity.
        // The logo comes back as raw bytes.
        var (header, _, _, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        // The symbol is read again here because BuildSellerAsync exposes it only inside its money
        // formatter. Like there, it defaults to "SAR".
        var symbol = await _settingsApi.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";
        return new BillShopDto(
            header.SellerNameEn,    header.SellerNameAr,
            header.SellerAddressEn, header.SellerAddressAr,
            header.SellerPhone,     header.SellerEmail,
            header.SellerVat,       header.SellerCr,
            symbol,                 header.CurrencyCode,
            logo);
    }

    /// <summary>
    /// Builds a minimal ZATCA print record from the tax settings, for documents that have no
    /// invoice-level ZATCA data. It returns null when the settings call fails or no VAT is set.
    /// Only the VAT, CRN and the Arabic and English seller names are taken from the settings; the
    /// other positional arguments are nulls, falses, zeros, an empty string, "None" and an empty
    /// line array.
    /// </summary>
    private async Task<ZatcaInvoicePrintInfoDto?> SellerFromSettingsAsync(CancellationToken ct)
    {
        ZatcaSettingsDto? zatcaSettings = null;
        try { zatcaSettings = await _zatcaApi.GetSettingsAsync(ct); }
        catch { }

        return zatcaSettings is null || string.IsNullOrWhiteSpace(zatcaSettings.Vat)
            ? null
            : new ZatcaInvoicePrintInfoDto(
                null,
                false,
                false,
                "None",
                null,
                null,
                zatcaSettings.Vat,
                zatcaSettings.Crn,
                zatcaSettings.SellerNameAr,
                zatcaSettings.SellerNameEn,
                "",
                null,
                null,
                null,
                0,
                0,
                0,
                0,
                Array.Empty<ZatcaPrintLineDto>());
    }

    /// <summary>
    /// Maps two refund modes to shorter text. Any other mode, such as "Cash", passes through
    /// unchanged.
    /// </summary>
    private static string RefundModeText(string mode) => mode switch
    {
        "CustomerAccountCredit"    => "Account credit",
        "ExchangeWithOtherItems"   => "Exchange",
        _                          => mode,
    };

    /// <summary>Everything a sales-side print window needs, shared by the
    /// invoice and the delivery note.</summary>
    private async Task<(A4InvoiceHeaderDto Header, List<A4InvoiceLineDto> Lines,
        byte[]? Logo, string? Qr, bool Bilingual, string DocumentNo)>
        BuildSalesAsync(int salesInvoiceId, CancellationToken ct)
    {
        // Only a missing invoice is fatal. Every other lookup in this builder degrades to blank
        // fields.
        var invoice = await _salesApi.GetByIdAsync(salesInvoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");
        ZatcaInvoicePrintInfoDto? zatca = null;
        // Without ZATCA data, the title, reference, totals and status line below all take their
        // non-ZATCA branches.
        try { zatca = await _zatcaApi.GetInvoicePrintInfoAsync(salesInvoiceId, ct); }
        catch { /* the invoice still prints without its ZATCA block */ }

        var (header, bilingual, money, logo) = await BuildSellerAsync(zatca, ct);
        {
            // A seller VAT makes the document a tax invoice: standard invoices get "Tax Invoice"
            // and the rest "Simplified Tax Invoice". Without a VAT it is a plain sales invoice.
            if (!string.IsNullOrWhiteSpace(zatca?.SellerVat))
            {
                header.TitleEn = zatca.IsStandard ? "Tax Invoice" : "Simplified Tax Invoice";
                header.TitleAr = zatca.IsStandard ? "فاتورة ضريبية" : "فاتورة ضريبية مبسطة";
            }
            else
            {
                header.TitleEn = "Sales Invoice";
                header.TitleAr = "فاتورة مبيعات";
            }
            if (invoice.Status == "Cancelled")
            {
                header.TitleEn += " (VOID)";
                header.TitleAr += " (ملغاة)";
            }
            header.InvoiceNo   = invoice.InvoiceNo;
            header.DateDisplay = invoice.InvoiceDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            SetDates(header, invoice.InvoiceDate, invoice.Status);
            header.PaymentDisplay = invoice.PaymentMode;
            // For the reference box, a ZATCA UUID takes precedence over an FBR number. With
            // neither, the reference fields are not set here.
            if (!string.IsNullOrWhiteSpace(zatca?.Uuid))
                (header.ReferenceLabelEn, header.ReferenceLabelAr, header.ReferenceDisplay)
                    = ("ZATCA UUID", "المعرف", zatca.Uuid);
            else if (!string.IsNullOrWhiteSpace(invoice.FbrInvoiceNumber))
                (header.ReferenceLabelEn, header.ReferenceLabelAr, header.ReferenceDisplay)
                    = ("FBR Invoice", "FBR", invoice.FbrInvoiceNumber);
            header.PartyTitleEn = "Bill To";
            header.PartyTitleAr = "العميل";
            header.PartyName    = invoice.CustomerName;
            // The buyer VAT and address come from the ZATCA data. FillCustomerAsync then adds the
            // structured customer fields without touching these two.
            header.PartyVat     = string.IsNullOrWhiteSpace(zatca?.BuyerVat) ? "" : $"VAT No. {zatca.BuyerVat}";
            header.PartyAddress = zatca?.BuyerAddress ?? "";
            await FillCustomerAsync(header, invoice.CustomerId, ct);
            // Lines without ZATCA figures are computed straight off the invoice.
            var zatcaLines = zatca?.Lines.ToDictionary(l => l.SalesInvoiceLineId)
                             ?? new Dictionary<int, ZatcaPrintLineDto>();
            var codes = await ProductCodesAsync(invoice.Lines.Select(l => l.ProductId), ct);
            var lines = new List<A4InvoiceLineDto>();
            var no = 1;
            // Lines with zero or negative quantity are left off the print, and the counter
            // advances only for printed lines, so the numbering has no gaps.
            foreach (var l in invoice.Lines.Where(l => l.Qty > 0))
            {
                // Batch lines show the batch and, when present, the expiry in MM/yy form, e.g.
                // "Milk (Batch L7, Exp MM/yy)".
                var name = string.IsNullOrWhiteSpace(l.BatchNo)
                    ? l.ProductName
                    : $"{l.ProductName} (Batch {l.BatchNo}{(l.ExpiryDate is { } exp ? $", Exp {exp:MM/yy}" : "")})";
                // Lines the server signed print the ZATCA unit price, taxable amount, rate, VAT
                // and total, instead of figures recomputed on the client.
                if (zatcaLines.TryGetValue(l.SalesInvoiceLineId, out var zr))
                    lines.Add(WithCodes(Line(no++, name, l.Qty, l.UnitAbbreviation,
                        zr.UnitPriceExVat, zr.TaxableAmount, zr.VatPct, zr.VatAmount, zr.TotalWithVat),
                        codes, l.ProductId, l.DiscountPct));
                else
                {
                    // This uses the same VAT back-calculation as credit notes: LineTotal is
                    // treated as VAT-inclusive, 230.00 at 15% gives 200.00 net and 30.00 VAT, and
                    // 0% keeps the whole total as net.
                    var net = l.TaxPct == 0 ? l.LineTotal
                        : Math.Round(l.LineTotal / (1 + l.TaxPct / 100m), 2, MidpointRounding.AwayFromZero);
                    lines.Add(WithCodes(Line(no++, name, l.Qty, l.UnitAbbreviation,
                        l.Qty == 0 ? 0 : net / l.Qty, net, l.TaxPct, l.LineTotal - net, l.LineTotal),
                        codes, l.ProductId, l.DiscountPct));
                }
            }
            var vat = VatLabel(lines.Select(x => x.VatPctDisplay));
            // When we have ZATCA's figures, they are authoritative — the
            // server signed them, and they match what went to ZATCA.
            if (zatca is not null)
            {
                // With ZATCA data the slots are: row 1 for a positive discount, row 2 for the
                // taxable total, row 3 for VAT and row 4 for non-zero rounding. Rows that are
                // skipped stay unset.
                if (zatca.DiscountTotal > 0) SetRow(header, 1, "Discount (incl. in lines)", "الخصم",
                        "- " + money(zatca.DiscountTotal), zatca.DiscountTotal);
                SetRow(header, 2, "Total excl. VAT", "الإجمالي قبل الضريبة", money(zatca.TaxableTotal), zatca.TaxableTotal);
                SetRow(header, 3, vat.En, vat.Ar, money(zatca.VatTotal), zatca.VatTotal);
                if (invoice.RoundingAmount != 0)
                    SetRow(header, 4, "Rounding", "التقريب", money(invoice.RoundingAmount), invoice.RoundingAmount);
            }
            else
            {
                // Without ZATCA data, row 1 is the subtotal, row 2 a positive discount, row 3 VAT
                // and row 4 non-zero rounding. The discount amount keeps its positive sign here.
                SetRow(header, 1, "Subtotal", "المجموع", money(invoice.SubTotal), invoice.SubTotal);
                if (invoice.DiscountAmount > 0)
                    SetRow(header, 2, "Discount", "الخصم", "- " + money(invoice.DiscountAmount), invoice.DiscountAmount);
                SetRow(header, 3, vat.En, vat.Ar, money(invoice.TaxAmount), invoice.TaxAmount);
                if (invoice.RoundingAmount != 0)
                    SetRow(header, 4, "Rounding", "التقريب", money(invoice.RoundingAmount), invoice.RoundingAmount);
            }
            header.GrandValue  = money(invoice.NetTotal);
            header.GrandAmount = invoice.NetTotal;
            // The paid row shows what was paid toward this invoice, capped at its total;
            // an open balance or the change given follows in the second row.
            var collected = Math.Min(invoice.AmountPaid, invoice.NetTotal);
            header.P1En     = "Paid";
            header.P1Ar     = "المدفوع";
            header.P1Value  = money(collected);
            header.P1Amount = collected;
            // Worked cases: a total of 100 with 60 paid shows Paid 60 and Balance Due 40. A total
            // of 100 with 120 paid shows Paid 100, then Change only if ChangeGiven is above zero.
            var balance = invoice.NetTotal - invoice.AmountPaid;
            if (balance > 0)
            {
                header.P2En     = "Balance Due";
                header.P2Ar     = "المتبقي";
                header.P2Value  = money(balance);
                header.P2Amount = balance;
            }
            else if (invoice.ChangeGiven > 0)
            {
                header.P2En     = "Change";
                header.P2Ar     = "الباقي";
                header.P2Value  = money(invoice.ChangeGiven);
                header.P2Amount = invoice.ChangeGiven;
            }
            // Reported, cleared and waiting invoices append the ICV when one exists. Phase 1 gets
            // a fixed description of the QR contents, and no ZATCA data or any other status gives
            // an empty line.
            header.ZatcaStatusLine = zatca?.ZatcaStatus switch
            {
                "Reported" => $"Reported to ZATCA{IcvSuffix(zatca)}",
                "Cleared"  => $"Cleared by ZATCA{IcvSuffix(zatca)}",
                "Waiting"  => $"Signed (Phase 2){IcvSuffix(zatca)} - will be reported to ZATCA automatically",
                "Phase1"   => "ZATCA QR (seller, VAT number, time, total, VAT)",
                _ => "",
            };
            // The last tuple item is the full window title ("Invoice …"), not the bare invoice
            // number.
            return (header, lines, logo, zatca?.QrBase64, bilingual, $"Invoice {invoice.InvoiceNo}");
        }
    }

    /// <summary>
    /// A purchase invoice as A4 print data, with the full seller block.
    /// </summary>
    public async Task ShowPurchaseInvoiceAsync(int purchaseInvoiceId,
        CancellationToken ct = default)
    {
        // The purchase invoice prints with the full seller block and no QR code.
        var (header, lines, logo, bilingual, title)
            = await BuildPurchaseAsync(purchaseInvoiceId, ct);
        await ShowAsync(header, lines, logo, null, bilingual,
            $"Purchase {title}", await GetDesignAsync("PurchaseInvoice", ct));
    }

    /// <summary>The goods-received note: the purchase invoice re-headed,
    /// printed with the delivery-note design.</summary>
    public async Task ShowGoodsReceivedNoteAsync(int purchaseInvoiceId,
        CancellationToken ct = default)
    {
        var (header, lines, logo, bilingual, title)
            = await BuildPurchaseAsync(purchaseInvoiceId, ct);
        // These assignments replace the purchase invoice's titles and party heading; the lines and
        // totals are kept as built.
        header.TitleEn     = "Goods Received Note";
        header.TitleAr     = "إشعار استلام بضاعة";
        header.PartyTitleEn = "Received from";
        header.PartyTitleAr = "مستلم من";
        await ShowAsync(header, lines, logo, null, bilingual, $"Goods Received Note {title}",
            await GetDesignAsync("DeliveryNote", ct));
    }

    private async Task<(A4InvoiceHeaderDto Header, List<A4InvoiceLineDto> Lines,
        byte[]? Logo, bool Bilingual, string DocumentNo)>
        BuildPurchaseAsync(int purchaseInvoiceId, CancellationToken ct)
    {
        var invoice = await _purchaseApi.GetByIdAsync(purchaseInvoiceId, ct)
            ?? throw new InvalidOperationException("Purchase invoice not found.");
        var (header, bilingual, money, logo) = await BuildSellerAsync(await SellerFromSettingsAsync(ct), ct);
        // A cancelled purchase invoice gets the VOID marker on the English title only.
        header.TitleEn     = invoice.Status == "Cancelled" ? "Purchase Invoice (VOID)" : "Purchase Invoice";
        header.TitleAr     = "فاتورة مشتريات";
        header.InvoiceNo   = invoice.InvoiceNo;
        header.DateDisplay = invoice.InvoiceDate.ToString("yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture);
        SetDates(header, invoice.InvoiceDate, invoice.Status);
        // Split payments are listed part by part, e.g. "Cash SAR 50.00 + Card SAR 30.00". An empty
        // or null list falls back to the single PaymentMode.
        header.PaymentDisplay = invoice.PaymentParts is { Count: > 0 } ? string.Join(" + ",
            invoice.PaymentParts.Select(p => $"{p.Mode} {money(p.Amount)}")) : invoice.PaymentMode;
        header.ReferenceDisplay = invoice.ReferenceNo ?? "";
        header.PartyTitleEn = "Supplier";
        header.PartyTitleAr = "المورد";
        header.PartyName    = invoice.SupplierName;
        try
        {
            // A failed supplier lookup leaves only the supplier name from the invoice.
            var supplier = await _supplierApi.GetByIdAsync(invoice.SupplierId, ct);
            if (supplier is not null)
            {
                header.PartyVat = string.IsNullOrWhiteSpace(supplier.NtnNumber)
                    ? "" : $"VAT / Tax No. {supplier.NtnNumber}";
                header.PartyAddress = string.Join(", ",
                    new[] { supplier.Address, supplier.City }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                header.PartyPhone   = supplier.Phone ?? "";
                header.PartyVatNo   = supplier.NtnNumber ?? "";
                header.PartyStreet  = supplier.Address ?? "";
                header.PartyCity    = supplier.City ?? "";
                header.PartyCode    = supplier.Code ?? "";
            }
        }
        catch
        {
            // Printing never fails over the supplier lookup.
        }
        var purchaseCodes = await ProductCodesAsync(
            invoice.Lines.Select(l => l.ProductId), ct);
        // Worked example: qty 3 at cost 10.00 with a 10% discount gives 27.00 taxable. VAT is then
        // whatever LineTotal holds above that, so the line columns add up to LineTotal.
        var lines = invoice.Lines.Select((l, i) =>
        {
            // The pre-VAT value is recomputed from cost, quantity and discount.
            var taxable = Math.Round(l.Qty * l.UnitCost * (1 - l.DiscountPct / 100m),
                2, MidpointRounding.AwayFromZero);
            return WithCodes(Line(i + 1, l.ProductName, l.Qty, l.UnitAbbreviation,
                l.Qty == 0 ? 0 : taxable / l.Qty, taxable, l.TaxPct,
                l.LineTotal - taxable, l.LineTotal), purchaseCodes, l.ProductId, l.DiscountPct);
        }).ToList();
        var vat = VatLabel(lines.Select(x => x.VatPctDisplay));
        SetRow(header, 1, "Total excl. VAT", "الإجمالي قبل الضريبة",
            money(invoice.SubTotal), invoice.SubTotal);
        SetRow(header, 2, vat.En, vat.Ar, money(invoice.TaxAmount), invoice.TaxAmount);
        // Other charges print whenever they are non-zero, negative amounts included, in the third
        // row.
        if (invoice.OtherCharges != 0)
            SetRow(header, 3, "Other Charges", "مصاريف أخرى",
                money(invoice.OtherCharges), invoice.OtherCharges);
        header.GrandValue  = money(invoice.TotalAmount);
        header.GrandAmount = invoice.TotalAmount;
        header.P1En     = "Paid";
        header.P1Ar     = "المدفوع";
        header.P1Value  = money(invoice.PaidAmount);
        header.P1Amount = invoice.PaidAmount;
        // The balance row appears only while something is still owed.
        if (invoice.DueAmount > 0)
        {
            header.P2En     = "Balance Due";
            header.P2Ar     = "المتبقي";
            header.P2Value  = money(invoice.DueAmount);
            header.P2Amount = invoice.DueAmount;
        }
        return (header, lines, logo, bilingual, invoice.InvoiceNo);
    }

    /// <summary>
    /// The print header's seller block, from the business settings and the
    /// ZATCA tax profile. The logo is read back into bytes so every print
    /// window gets it through the page builder.
    /// </summary>
    private async Task<(A4InvoiceHeaderDto Header, bool Bilingual, Func<decimal, string> Money, byte[]? Logo)>
        BuildSellerAsync(ZatcaInvoicePrintInfoDto? zatca, CancellationToken ct)
    {
        // Each setting is a separate, sequential API call. Missing text settings become empty
        // strings, and the currency symbol and code default to "SAR".
        var nameEn  = await _settingsApi.GetValueAsync("General.BusinessName", ct) ?? "";
        var addressEn = await _settingsApi.GetValueAsync("General.BusinessAddress", ct) ?? "";
        var phone  = await _settingsApi.GetValueAsync("General.BusinessPhone", ct) ?? "";
        var email  = await _settingsApi.GetValueAsync("General.BusinessEmail", ct) ?? "";
        var nameAr = await _settingsApi.GetValueAsync("General.BusinessNameArabic", ct);
        var addressAr = await _settingsApi.GetValueAsync("General.BusinessAddressArabic", ct);
        var footer = await _settingsApi.GetValueAsync("General.ReceiptFooterText", ct) ?? "";
        var symbol = await _settingsApi.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";
        var logoUri = await _settingsApi.GetValueAsync("General.LogoBase64", ct);
        // The thermal-invoice language setting also decides whether A4 prints are bilingual.
        var language = await WindowsReceiptPrinter.GetThermalInvoiceLanguageAsync(_settingsApi, ct);
        var vat  = zatca?.SellerVat ?? "";
        var currencyCode = await _settingsApi.GetValueAsync("General.CurrencyCode", ct) ?? "SAR";
        ZatcaSettingsDto? address = null;
        // The ZATCA settings are read again for the structured seller address. A failure leaves
        // those address fields blank.
        try { address = await _zatcaApi.GetSettingsAsync(ct); } catch { }
        // A print is bilingual when the language is Arabic or the seller has a VAT number, so
        // every tax document carries Arabic text.
        var bilingual = language == "Arabic" || !string.IsNullOrWhiteSpace(vat);
        // Blank business settings fall back to the ZATCA seller names and address.
        if (string.IsNullOrWhiteSpace(nameAr)) nameAr = zatca?.SellerNameAr;
        if (string.IsNullOrWhiteSpace(nameEn)) nameEn = zatca?.SellerNameEn ?? "";
        if (string.IsNullOrWhiteSpace(addressEn)) addressEn = zatca?.SellerAddress ?? "";
        var header = new A4InvoiceHeaderDto
        {
            SellerNameEn    = nameEn,
            SellerNameAr    = nameAr ?? "",
            SellerAddressEn = addressEn,
            SellerAddressAr = addressAr ?? "",
            SellerPhone     = phone,
            SellerEmail     = email.Trim(),
            SellerVatEn     = string.IsNullOrWhiteSpace(vat) ? "" : $"VAT No. {vat}",
            SellerVatAr     = string.IsNullOrWhiteSpace(vat) ? "" : $"الرقم الضريبي {vat}",
            SellerCrEn      = string.IsNullOrWhiteSpace(zatca?.SellerCrn) ? "" : $"C.R. {zatca!.SellerCrn}",
            SellerCrAr      = string.IsNullOrWhiteSpace(zatca?.SellerCrn) ? "" : $"السجل التجاري {zatca!.SellerCrn}",
            FooterText      = footer,
            SellerVat       = vat,
            SellerCr        = zatca?.SellerCrn ?? "",
            SellerBuildingNo = address?.BuildingNumber ?? "",
            SellerStreet    = address?.Street ?? "",
            SellerDistrict  = address?.CitySubdivisionName ?? "",
            SellerCity      = address?.CityName ?? "",
            SellerPostalCode = address?.PostalZone ?? "",
            SellerAdditionalNo = address?.PlotIdentification ?? "",
            SellerCountry   = string.IsNullOrWhiteSpace(address?.CityName) ? ""
                : RetailPOS.Domain.Branding.AppBrand.IsArabian ? "Saudi Arabia" : "",
            CurrencyCode    = currencyCode,
            PrintedAt       = DateTime.Now.ToString("yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture),
        };
        byte[]? logo = null;
        if (!string.IsNullOrWhiteSpace(logoUri))
        {
            // The setting is stored as a data URI; the page builder wants
            // raw bytes it can decode through a stream.
            var comma = logoUri.IndexOf(',');
            // A comma at position 0 or no comma at all yields no logo. For
            // "data:image/png;base64,<payload>", only the text after the comma is decoded.
            if (comma > 0)
            {
                try { logo = Convert.FromBase64String(logoUri[(comma + 1)..]); }
                catch (FormatException) { /* a broken logo degrades to a blank box */ }
            }
        }
        // The formatter puts the symbol before a two-decimal amount, e.g. 1234.5 → "SAR 1,234.50".
        // Unlike the line columns, it formats with the current culture.
        return (header, bilingual, v => $"{symbol} {v:N2}", logo);
    }

    /// <summary>
    /// Formats one printed line with invariant culture. The quantity drops trailing zeros, so 2.5
    /// with unit "pcs" shows "2.5 pcs" and 3 shows "3". A rate of 15.00 shows "15%", and amounts
    /// use two decimals with group separators.
    /// </summary>
    private static A4InvoiceLineDto Line(int no, string name, decimal qty, string unit,
        decimal unitPrice, decimal taxable, decimal vatPct, decimal vat, decimal total)
        => new()
        {
            No            = no.ToString(CultureInfo.InvariantCulture),
            ItemName      = name,
            QtyDisplay    = qty.ToString("0.###", CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(unit) ? "" : $" {unit}"),
            QtyNumber     = qty.ToString("0.###", CultureInfo.InvariantCulture),
            Unit          = unit ?? "",
            UnitPriceDisplay = unitPrice.ToString("N2", CultureInfo.InvariantCulture),
            TaxableDisplay= taxable.ToString("N2", CultureInfo.InvariantCulture),
            VatPctDisplay = vatPct.ToString("0.##", CultureInfo.InvariantCulture) + "%",
            VatDisplay    = vat.ToString("N2", CultureInfo.InvariantCulture),
            TotalDisplay  = total.ToString("N2", CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// The supply date is always set equal to the document date, and the status is copied as given.
    /// </summary>
    private static void SetDates(A4InvoiceHeaderDto header, DateTime date, string status)
    {
        header.InvoiceDateOnly = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        header.InvoiceTime = date.ToString("HH:mm", CultureInfo.InvariantCulture);
        header.SupplyDate = header.InvoiceDateOnly;
        header.Status = status;
    }

    /// <summary>
    /// The customer record overwrites the party code, VAT number, CR and structured address, using
    /// blanks where the record has nulls. The phone is written only when it is still empty, and
    /// PartyName, PartyVat and PartyAddress are never touched.
    /// </summary>
    private async Task FillCustomerAsync(A4InvoiceHeaderDto header, int customerId, CancellationToken ct)
    {
        if (_customerApi is null) return;
        try
        {
            var customer = await _customerApi.GetByIdAsync(customerId, ct);
            if (customer is null) return;
            header.PartyCode         = customer.Code ?? "";
            header.PartyVatNo        = customer.VatNumber ?? "";
            header.PartyCr           = customer.Crn ?? "";
            header.PartyBuildingNo   = customer.BuildingNumber ?? "";
            header.PartyStreet       = customer.Address ?? "";
            header.PartyDistrict     = customer.District ?? "";
            header.PartyCity         = customer.City ?? "";
            header.PartyPostalCode   = customer.PostalCode ?? "";
            header.PartyAdditionalNo = customer.AdditionalNumber ?? "";
            // The country prints only when the building number or the city is present and the
            // brand is the Arabian one.
            header.PartyCountry = string.IsNullOrWhiteSpace(customer.BuildingNumber)
                && string.IsNullOrWhiteSpace(customer.City) ? "" : RetailPOS.Domain.Branding.AppBrand.IsArabian ? "Saudi Arabia" : "";
            if (string.IsNullOrWhiteSpace(header.PartyPhone))
                header.PartyPhone = customer.Phone ?? "";
        }
        catch { } // A missing customer record must not block the print.
    }

    /// <summary>
    /// Returns barcode and item code keyed by product id. It returns empty when there is no product
    /// client, and a product whose lookup fails or returns null is simply absent from the map.
    /// </summary>
    private async Task<Dictionary<int, (string Barcode, string Code)>> ProductCodesAsync(
        IEnumerable<int> productIds, CancellationToken ct)
    {
        var result = new Dictionary<int, (string, string)>();
        if (_productApi is null) return result;
        foreach (var productId in productIds.Distinct())
        {
            try
            {
                var product = await _productApi.GetByIdAsync(productId, ct);
                if (product is not null) result[productId] = (product.Barcode ?? "", product.Code ?? "");
            }
            catch { /* deleted product - the line prints without codes */ }
        }
        return result;
    }

    private static A4InvoiceLineDto WithCodes(A4InvoiceLineDto line,
        Dictionary<int, (string Barcode, string Code)> codes, int productId, decimal discountPct)
    {
        // Lines for products missing from the map keep whatever barcode and item code the line was
        // created with.
        if (codes.TryGetValue(productId, out var codesForProduct))
        {
            line.Barcode = codesForProduct.Barcode;
            line.ItemCode = codesForProduct.Code;
        }
        // Only a positive discount is shown, e.g. 12.5 → "12.5%"; zero gives an empty cell.
        line.DiscountDisplay = discountPct > 0
            ? discountPct.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "";
        return line;
    }

    /// <summary>The VAT label for display — e.g. "VAT 15%" when every taxed line
    /// shares one rate. Mixed rates fall back to plain "VAT" (the per-line column
    /// still shows each line's own percentage).</summary>
    private static (string En, string Ar) VatLabel(IEnumerable<string> pcts)
    {
        // Zero-rated lines are ignored. For example, "15%", "0%", "15%" gives "VAT 15%", "15%"
        // with "5%" gives "VAT", and all-zero lines also give "VAT".
        var distinct = pcts.Where(p => p != "0%").Distinct().ToList();
        return distinct.Count == 1
            ? ($"VAT {distinct[0]}", $"ضريبة القيمة المضافة {distinct[0]}")
            : ("VAT", "ضريبة القيمة المضافة");
    }

    /// <summary>
    /// The ICV is appended only when the ZATCA record has one.
    /// </summary>
    private static string IcvSuffix(ZatcaInvoicePrintInfoDto z)
        => z.Icv is { } icv ? $" · ICV {icv}" : "";

    /// <summary>
    /// Rows 1 to 3 map to T1–T3, and any other number, including 4, writes T4.
    /// </summary>
    private static void SetRow(A4InvoiceHeaderDto h, int row, string en, string ar,
        string value, decimal amount)
    {
        switch (row)
        {
            case 1: (h.T1En, h.T1Ar, h.T1Value, h.T1Amount) = (en, ar, value, amount); break;
            case 2: (h.T2En, h.T2Ar, h.T2Value, h.T2Amount) = (en, ar, value, amount); break;
            case 3: (h.T3En, h.T3Ar, h.T3Value, h.T3Amount) = (en, ar, value, amount); break;
            default: (h.T4En, h.T4Ar, h.T4Value, h.T4Amount) = (en, ar, value, amount); break;
        }
    }

    /// <summary>
    /// Builds the pages off the UI thread (a document is a few pages at
    /// 200 DPI, enough work to freeze the window otherwise), then freezes
    /// them into bitmap sources for the viewer.
    /// </summary>
    private static Task<List<System.Windows.Media.Imaging.BitmapSource>> RenderPagesAsync(
        A4InvoiceHeaderDto header, List<A4InvoiceLineDto> lines, byte[]? logo,
        string? qr, bool bilingual, InvoiceDesign design)
    {
        // Rendering runs on a thread-pool thread. That is why each page must come back frozen from
        // ToBitmapSource.
        return Task.Run(() =>
        {
            // Pages are rendered at 200 DPI with the chosen design. A long document yields several
            // page bitmaps.
            var pages = A4InvoiceBuilder.BuildPages(header, lines, logo, qr, bilingual, 200, design);
            var sources = new List<System.Windows.Media.Imaging.BitmapSource>(pages.Count);
            foreach (var page in pages)
            {
                // Each GDI+ page bitmap is disposed as soon as it has been converted, so only the
                // frozen WPF copies survive.
                using (page)
                    sources.Add(ToBitmapSource(page));
            }
            return sources;
        });
    }

    private static async Task ShowAsync(A4InvoiceHeaderDto header, List<A4InvoiceLineDto> lines,
        byte[]? logo, string? qr, bool bilingual, string title, InvoiceDesign design)
    {
        // The window is created after this await, so ShowAsync must be called from the UI thread
        // for the continuation to land there.
        var pages = await RenderPagesAsync(header, lines, logo, qr, bilingual, design);
        // The second name argument is the document number, or the window title when the document
        // has none (statements).
        var window = new A4PreviewWindow(pages, title,
            string.IsNullOrWhiteSpace(header.InvoiceNo) ? title : header.InvoiceNo)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // ShowDialog blocks until the preview is closed, so the returned task completes only then.
        window.ShowDialog();
    }

    /// <summary>PNG-encodes a bitmap and re-decodes it as an immutable,
    /// frozen bitmap source; that is the cross-thread-safe hand-off WPF
    /// imaging wants.</summary>
    public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(
        System.Drawing.Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        // PNG is lossless, so the re-decoded page matches the rendered bitmap pixel for pixel.
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole stream during EndInit, which is why the stream can be disposed
        // when this method returns.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.StreamSource = stream;
        source.EndInit();
        // A frozen source is immutable and can be used from the UI thread even though it was
        // created on the render thread.
        source.Freeze();
        return source;
    }
}
