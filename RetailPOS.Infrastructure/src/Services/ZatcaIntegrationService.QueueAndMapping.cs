using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Infrastructure.Services;

public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    /// <summary>
    /// Timeout for an interactive send at the till, so a slow or hung ZATCA portal cannot hold
    /// the cashier up for long.
    /// </summary>
    private static readonly TimeSpan TillSendTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The compliance sample documents: key, display title and resource file name.
    /// </summary>
    private static readonly (string Key, string Title, string Resource)[] ComplianceSamples =
    {
        ("standard-invoice", "Standard Invoice", "invoice-standard.json"),
        ("standard-credit-note", "Standard Credit Note", "credit-note-standard.json"),
        ("standard-debit-note", "Standard Debit Note", "debit-note-standard.json"),
        ("simplified-invoice", "Simplified Invoice", "invoice-simplified.json"),
        ("simplified-credit-note", "Simplified Credit Note", "credit-note-simplified.json"),
        ("simplified-debit-note", "Simplified Debit Note", "debit-note-simplified.json"),
    };

    /// <summary>
    /// The still-actionable ZATCA rows — Pending and Rejected, both kinds: <c>ZatcaInvoiceSubmissions</c> for normal sales and
    /// <c>ZatcaCreditNoteSubmissions</c> for returns.
    /// </summary>
    public async Task<IReadOnlyList<ZatcaSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default)
    {
        // Only Pending and Rejected rows are listed; Cleared rows and any other status never reach
        // the queue.
        var actionable = new[] { ZatcaSubmissionStatus.Pending, ZatcaSubmissionStatus.Rejected };

        // One clock reading for every row, so every reporting-due flag in a single listing is
        // measured against the same instant.
        var now = DateTime.UtcNow;
        var manual = await IsManualModeAsync(ct);

        // Ordered oldest-first by SubmittedAt, with CreatedAt breaking ties. The final sort keeps
        // this order within each group.
        var invoices = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => actionable.Contains(s.Status))
            .OrderBy(s => s.SubmittedAt).ThenBy(s => s.CreatedAt)
            .Select(s => new { s, s.SalesInvoice.InvoiceNo, s.SalesInvoice.InvoiceDate, s.SalesInvoice.NetTotal, Party = s.SalesInvoice.Customer!.Name })
            .ToListAsync(ct);

        var credits = await _db.ZatcaCreditNoteSubmissions.AsNoTracking()
            .Where(c => actionable.Contains(c.Status))
            .OrderBy(c => c.SubmittedAt).ThenBy(c => c.CreatedAt)
            .Select(c => new { c, c.SalesReturn.ReturnNo, c.SalesReturn.ReturnDate, c.SalesReturn.RefundAmount, Party = c.SalesReturn.OriginalSalesInvoice.Customer!.Name })
            .ToListAsync(ct);

        // Invoices are added before credit notes. LINQ's OrderByDescending is a stable sort, so
        // inside each attention group invoices still come ahead of credit notes, each
        // oldest-first.
        var items = new List<ZatcaSubmissionQueueItemDto>(invoices.Count + credits.Count);
        items.AddRange(invoices.Select(x => QueueItem(x.s, "Invoice", x.s.SalesInvoiceId, x.InvoiceNo, x.InvoiceDate, x.NetTotal, x.Party, manual, now)));
        // Credit-note rows never count as manual-send, so only a retry or a rejection lifts them
        // to the top.
        items.AddRange(credits.Select(x => QueueItem(x.c, "Credit Note", x.c.SalesReturnId, x.ReturnNo, x.ReturnDate, x.RefundAmount, x.Party, false, now)));
        // Retried, manual-send and failed rows float to the top so the cashier sees what needs
        // their attention; everything within each state stays oldest-first.
        return items.OrderByDescending(i => (manual && i.Kind == "Invoice" && i.IsSigned && i.DocumentType != "standard") || i.RetryCount > 0 || i.Stage == "Failed" || i.Stage == "Rejected").ToList();
    }

    /// <summary>
    /// Simplified documents must be reported within 24 hours of signing; a signed one older than
    /// this window is flagged as due.
    /// <para>
    /// The check uses <see cref="ZatcaInvoiceSubmission.SignedAt"/> — the true sign-time — rather than
    /// <c>SubmittedAt</c>, which changes on every send attempt.
    /// </para>
    /// </summary>
    private static readonly TimeSpan ReportingWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Builds one queue row. The state is the short machine state; the label is the text the
    /// cashier sees.
    /// </summary>
    private static ZatcaSubmissionQueueItemDto QueueItem(IZatcaSubmissionRow s, string kind, int sourceId, string? docNo, DateTime? issuedAt, decimal amount, string? party, bool manual, DateTime nowUtc)
    {
        var signed = s.SignedXml is not null;
        // Arm order matters. The retried-signed case has to come before the plain signed-Pending
        // arm, or a failed send would read as simply waiting.
        var (state, stateLabel) = (s.Status, signed) switch
        {
            (ZatcaSubmissionStatus.Pending, true) when s.RetryCount > 0 => ("Retry", "Signed - last send failed"),
            // Manual-send documents sit signed-but-unsubmitted until the cashier submits them.
            // Distinct label so the queue doesn't read as "stuck" when it's actually waiting on them.
            (ZatcaSubmissionStatus.Pending, true) => ("Waiting", manual && s.DocumentType != "standard" ? "Signed - waiting for you to submit" : "Signed - waiting to send"),
            (ZatcaSubmissionStatus.Pending, _) => ("Waiting", "Pending"),
            (ZatcaSubmissionStatus.Rejected, _) => ("Rejected", "Failed - needs attention"),
            _ => ("Waiting", "Pending"),
        };
        // Non-standard document signed more than 24h ago and still in the queue: reporting is due.
        bool reportingDue;
        // Standard documents are never flagged. A row without SignedAt is never flagged, even when
        // signed XML exists.
        if (signed && s.DocumentType != "standard" && s.SignedAt is { } t)
        {
            // Strictly greater than 24h. A document signed exactly 24h ago is not yet due.
            reportingDue = nowUtc - t > ReportingWindow;
        }
        else
        {
            reportingDue = false;
        }
        return new ZatcaSubmissionQueueItemDto(
            s.Id, kind, docNo ?? "?", stateLabel,
            kind == "Credit Note" ? "credit" : s.DocumentType,
            s.ZatcaInvoiceUuid, s.SubmittedAt, s.ErrorMessage, s.RetryCount, sourceId, issuedAt, amount, s.Icv,
            signed, party, reportingDue, state, s.SignedAt);
    }

    /// <summary>
    /// Manually (re-)submit one captured row by its submission-row id — for Pending and Rejected rows alike.
    /// Credit notes go through the credit-note path, invoices through the invoice path. Returns the
    /// document UUID, or null when no row has that id.
    /// </summary>
    public async Task<string?> RetrySubmissionAsync(string kind, int submissionId, CancellationToken ct = default)
    {
        // The kind string must match "Credit Note" exactly; any other value is treated as an
        // invoice.
        if (kind == "Credit Note")
        {
            var credit = await _db.ZatcaCreditNoteSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == submissionId, ct);
            // Resubmission is keyed by the source return, not by the submission row. The row id
            // only locates that source.
            return credit is null ? null : (await SubmitCreditNoteCoreAsync(credit.SalesReturnId, true, ct)).Uuid;
        }
        var inv = await _db.ZatcaInvoiceSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == submissionId, ct);
        return inv is null ? null : (await SubmitInvoiceCoreAsync(inv.SalesInvoiceId, true, ct)).Uuid;
    }

    /// <summary>
    /// QR payload for an invoice as resolved for printing: the stored signed QR when the invoice
    /// was submitted, otherwise a locally built fallback. Null when the invoice does not exist or
    /// the lookup fails.
    /// </summary>
    public async Task<string?> GetQrBase64ForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
        => (await GetInvoicePrintInfoAsync(salesInvoiceId, ct))?.QrBase64;

    /// <summary>
    /// Everything the invoice printout needs to render the tax-compliant footer + line VAT.
    /// Line and total amounts come from the same allocator that builds the signed document,
    /// so the printout matches it.
    /// </summary>
    public async Task<ZatcaInvoicePrintInfoDto?> GetInvoicePrintInfoAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        try
        {
            var invoice = await _db.SalesInvoices.AsNoTracking()
                .Include(i => i.Customer!)
                .Include(i => i.Lines)
                .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct);
            // The catch below turns any failure while building the printout into null, the same as
            // a missing invoice.
            if (invoice is null) return null;

            // How the operator captured prices decides how the allocator splits net and VAT.
            var settings = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            // With no settings row, prices are treated as VAT-exclusive.
            bool pricesIncludeVat = settings?.PricesIncludeVat ?? false;

            // Same filter and ordering as MapToInvoiceInput. That keeps figures.Lines[i] aligned
            // with lines[i], so the printout matches what gets signed. Lines with zero or negative
            // quantity are dropped from both.
            var lines = invoice.Lines
                .Where(l => l.Qty > 0m)
                .OrderBy(l => l.Id)
                .ToList();
            var figures = AllocateInvoice(invoice, lines, pricesIncludeVat);
            var printLines = lines
                .Select((l, i) => new ZatcaPrintLineDto(
                    l.Id,
                    Math.Round(figures.Lines[i].UnitNet(l.Qty), 2, MidpointRounding.AwayFromZero),
                    figures.Lines[i].Net, l.TaxPct, figures.Lines[i].Vat, figures.Lines[i].Gross))
                .ToList();

            var submission = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.SalesInvoiceId == salesInvoiceId, ct);
            var customer = invoice.Customer;
            // An existing submission decides the type on its own, so a simplified submission
            // prints as simplified even if the invoice is flagged B2B. Only without a submission
            // does IsB2B apply, and only when it is unset does a customer VAT number make the
            // invoice standard.
            bool isStandard = submission?.DocumentType == "standard"
                              || (submission is null && (invoice.IsB2B ?? !string.IsNullOrWhiteSpace(customer?.VatNumber)));

            // Prefer the stored signed QR; otherwise build a Phase-1 QR from this invoice's figures,
            // and failing that a plain-text summary.
            var qrBase64 = submission?.QrBase64;
            // Read before any fallback is assigned, so isPhase2 reflects only a stored signed QR.
            bool isPhase2 = qrBase64 is not null;
            // Checks run in order. Cleared comes first. Any other row with signed XML reads
            // "Waiting", including a Rejected one. Only an unsigned Rejected row reads "Rejected".
            string taxStatus = submission?.Status == ZatcaSubmissionStatus.Cleared ? (isStandard ? "Cleared" : "Reported")
                               : submission?.SignedXml is not null ? "Waiting"
                               : submission?.Status == ZatcaSubmissionStatus.Rejected ? "Rejected"
                               : "None";

            var sellerVat = settings?.Vat ?? "";
            var sellerColon = FirstNonEmpty(settings?.SellerNameAr, settings?.SellerNameEn, settings?.CompanyName);
            // The Phase-1 QR needs both a seller VAT number and a seller name. The Arabic name is
            // preferred, then the English name, then the company name.
            if (qrBase64 is null && !string.IsNullOrWhiteSpace(sellerVat) && !string.IsNullOrWhiteSpace(sellerColon))
            {
                // Tags 1 to 5 are seller name, VAT number, timestamp, total with VAT and VAT
                // total, in that order. The amounts come from the allocator, matching the printed
                // footer.
                qrBase64 = new QrCodeGenerator()
                    .Add(1, sellerColon)
                    .Add(2, sellerVat)
                    .Add(3, invoice.InvoiceDate.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))
                    .Add(4, Num.F2(figures.TotalWithVat))
                    .Add(5, Num.F2(figures.VatTotal))
                    .EncodeBase64();
                taxStatus = "Phase1";
            }
            // Reached only when there is no stored QR and no Phase-1 QR could be built. In that
            // case the code holds plain text rather than base64.
            if (qrBase64 is null)
            {
                // The business-name setting takes precedence over the tax settings' names for this
                // text label.
                var settingsLabel = await _settingsService.GetValueAsync("General.BusinessName", ct);
                var label = FirstNonEmpty(settingsLabel, settings?.SellerNameEn, settings?.CompanyName);
                var qrText = new System.Text.StringBuilder();
                if (label.Length > 0) qrText.AppendLine(label);
                qrText.AppendLine("Invoice: " + invoice.InvoiceNo);
                qrText.AppendLine("Date: " + invoice.InvoiceDate.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                // The total here is the invoice's stored NetTotal, not the allocator's total.
                qrText.Append("Total: " + Num.F2(invoice.NetTotal));
                // The VAT line is added only when VAT is positive, so zero-rated or exempt sales
                // show no VAT line.
                if (figures.VatTotal > 0m) qrText.Append(Environment.NewLine + "VAT: " + Num.F2(figures.VatTotal));
                qrBase64 = qrText.ToString();
                taxStatus = "Plain";
            }

            // Blank address parts are dropped, so there are no stray separators. For example,
            // building "12", street "King Rd", city "Riyadh" and no district or postal code gives
            // "12 King Rd, Riyadh".
            var sellerAddress = settings is null ? "" : string.Join(", ", new[]
            {
                JoinNonEmpty(" ", settings.BuildingNumber, settings.Street),
                settings.CitySubdivisionName,
                JoinNonEmpty(" ", settings.CityName, settings.PostalZone),
            }.Where(p => !string.IsNullOrWhiteSpace(p)));
            // An empty buyer address becomes null in the returned DTO, not "".
            var buyerAddress = customer is null ? null : string.Join(", ", new[]
            {
                JoinNonEmpty(" ", customer.BuildingNumber, customer.Address),
                customer.District,
                JoinNonEmpty(" ", customer.City, customer.PostalCode),
            }.Where(p => !string.IsNullOrWhiteSpace(p)));

            return new ZatcaInvoicePrintInfoDto(
                qrBase64, isPhase2, isStandard, taxStatus, submission?.ZatcaInvoiceUuid, submission?.Icv,
                sellerVat, settings?.Crn ?? "", settings?.SellerNameAr ?? "", FirstNonEmpty(settings?.SellerNameEn, settings?.CompanyName), sellerAddress,
                customer?.Name, customer?.VatNumber, string.IsNullOrWhiteSpace(buyerAddress) ? null : buyerAddress,
                figures.TaxableTotal, figures.VatTotal, figures.TotalWithVat, invoice.DiscountAmount,
                printLines);
        }
        catch { return null; }
    }

    /// <summary>First value that is non-null and non-whitespace; "" when there is none.</summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Blank or whitespace values are skipped, so an all-blank input yields "".
    /// </summary>
    private static string JoinNonEmpty(string separator, params string?[] values)
        => string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>Net/VAT split of the given invoice lines, with the invoice-level discount applied.</summary>
    private static TaxInvoiceAllocator.Result AllocateInvoice(SalesInvoice invoice, IReadOnlyList<SalesInvoiceLine> lines, bool pricesIncludeVat)
        => TaxInvoiceAllocator.Allocate(
            lines.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
            invoice.DiscountAmount,
            pricesIncludeVat);

    // ------------------------------------------------------------------ shared mapping / classification helpers

    /// <summary>SA tax-invoice lines from a saved SalesInvoice.</summary>
    /// <param name="pricesIncludeVat">How the operator captured the prices - the allocator needs it
    /// to land the signed total on the amount the operator accepted.</param>
    private static InvoiceInput MapToInvoiceInput(SalesInvoice invoice, bool pricesIncludeVat)
    {
        var customer = invoice.Customer;
        // The explicit IsB2B flag wins. Only when it is unset does a non-blank customer VAT number
        // make the invoice standard.
        var isStandard = invoice.IsB2B ?? customer is not null && !string.IsNullOrWhiteSpace(customer.VatNumber);

        var input = new InvoiceInput
        {
            InvoiceNumber = invoice.InvoiceNo,
            InvoiceType = isStandard ? "standard" : "simplified",
            DocumentType = "invoice",
            IssueDate = invoice.InvoiceDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            IssueTime = invoice.InvoiceDate.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            Currency = "SAR",
            PaymentMeansCode = PaymentMeansCodeFor(invoice.PaymentMode),
            // Carried so the signed payable amount equals what the operator collected.
            PayableRoundingAmount = invoice.RoundingAmount,
        };
        // Only standard invoices carry a buyer; simplified ones go out without one.
        if (isStandard) input.Buyer = MapBuyer(customer!);

        // Must match the filter and ordering in GetInvoicePrintInfoAsync, so the signed lines and
        // the printed lines are the same allocator rows.
        var lines = invoice.Lines.Where(l => l.Qty > 0m).OrderBy(l => l.Id).ToList();
        // Throws rather than signing a document with no lines.
        if (lines.Count == 0)
            throw new InvalidOperationException($"Invoice {invoice.InvoiceNo} has no line items - cannot submit to ZATCA.");

        // The allocator's output is what gets signed - the same source the printed VAT lines read.
        var figures = AllocateInvoice(invoice, lines, pricesIncludeVat);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // A missing product reads as "Item". A missing tax rate or category defaults to the
            // standard category.
            input.Lines.Add(ExactLine(line.Product?.Name ?? "Item", line.Qty, line.TaxPct, line.Product?.TaxRate?.VatCategory ?? VatCategory.Standard,
                figures.Lines[i].Net, figures.Lines[i].Vat));
        }
        return input;
    }

    /// <summary>Credit note input for a sales return, referencing the original invoice and its submission.</summary>
    private static InvoiceInput MapToCreditNoteInvoiceInput(SalesReturn salesReturn, SalesInvoice originalInvoice, ZatcaInvoiceSubmission originalSubmission, Dictionary<int, SalesInvoiceLine> originalLinesById)
    {
        var customer = originalInvoice.Customer;
        // A credit note takes its type from the original submission, not from the current customer
        // or IsB2B. This keeps it the same type as the invoice it references.
        var isStandard = originalSubmission.DocumentType == "standard";

        var input = new InvoiceInput
        {
            InvoiceNumber = $"CN-{salesReturn.ReturnNo}",
            InvoiceType = isStandard ? "standard" : "simplified",
            DocumentType = "credit",
            IssueDate = salesReturn.ReturnDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            IssueTime = salesReturn.ReturnDate.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            Currency = "SAR",
            // A cash refund is reported as cash (10); any other refund mode as not defined (1).
            PaymentMeansCode = salesReturn.RefundMode == RefundMode.Cash ? "10" : "1",
            ReferenceInvoiceNumber = originalInvoice.InvoiceNo,
            ReferenceInvoiceUuid = originalSubmission.ZatcaInvoiceUuid,
            Reason = string.IsNullOrWhiteSpace(salesReturn.Notes) ? "Goods returned by the customer" : salesReturn.Notes,
        };
        // The buyer is attached only when the note is standard and the original invoice has a
        // customer.
        if (isStandard && customer is not null) input.Buyer = MapBuyer(customer);

        foreach (var line in salesReturn.Lines.OrderBy(l => l.Id))
        {
            // Lines with no returned quantity are skipped.
            if (line.ReturnQty <= 0m) continue;
            // Return lines whose original invoice line is not in the map are silently skipped. If
            // every line is skipped, the check below throws.
            if (!originalLinesById.TryGetValue(line.SalesInvoiceLineId, out var origLine)) continue;

            // Gross is the refunded amount rounded to 2 dp; net is derived from it at the line's VAT rate
            // and VAT is the remainder, so net + VAT always equals the refunded gross.
            var returnGross = Math.Round(line.Amount, 2, MidpointRounding.AwayFromZero);
            // For example, a refund of 115.00 at 15% gives net 100.00 and VAT 15.00. A refund of
            // 10.00 gives net 8.70 (10 / 1.15 = 8.695…, rounded away from zero) and VAT 1.30. At a
            // 0% rate, net equals gross and VAT is 0.
            var returnNet = origLine.TaxPct == 0m ? returnGross : Math.Round(returnGross / (1m + origLine.TaxPct / 100m), 2, MidpointRounding.AwayFromZero);
            input.Lines.Add(ExactLine(origLine.Product?.Name ?? "Item", line.ReturnQty, origLine.TaxPct, origLine.Product?.TaxRate?.VatCategory ?? VatCategory.Standard,
                returnNet, returnGross - returnNet));
        }
        // Throws when no line survived the filters above, rather than signing an empty credit
        // note.
        if (input.Lines.Count == 0)
            throw new InvalidOperationException($"Return {salesReturn.ReturnNo} has no line items - cannot submit to ZATCA.");

        return input;
    }

    /// <summary>A line with exact, pre-computed net and VAT amounts; the unit price is net / qty.</summary>
    private static LineInput ExactLine(string name, decimal qty, decimal taxPct, VatCategory category, decimal net, decimal vat)
        => new()
        {
            Name = name,
            Quantity = qty,
            UnitPrice = qty == 0m ? 0m : net / qty,
            TaxPercent = taxPct,
            TaxCategory = ToZatcaTaxCategoryCode(category),
            LineNetAmount = net,
            LineTaxAmount = vat,
        };

    /// <summary>
    /// Blank address fields get placeholders: "NA" for text, "0000" for the building and "00000"
    /// for the postal code. A missing VAT number, CRN or additional number becomes "" instead.
    /// </summary>
    private static BuyerInput MapBuyer(Customer customer) => new()
    {
        RegistrationName = customer.Name,
        VatNumber = customer.VatNumber ?? "",
        Crn = customer.Crn ?? "",
        Street = string.IsNullOrWhiteSpace(customer.Address) ? "NA" : customer.Address,
        BuildingNumber = string.IsNullOrWhiteSpace(customer.BuildingNumber) ? "0000" : customer.BuildingNumber,
        PlotIdentification = customer.AdditionalNumber ?? "",
        CitySubdivisionName = string.IsNullOrWhiteSpace(customer.District) ? "NA" : customer.District,
        CityName = string.IsNullOrWhiteSpace(customer.City) ? "NA" : customer.City,
        PostalZone = string.IsNullOrWhiteSpace(customer.PostalCode) ? "00000" : customer.PostalCode,
        CountryCode = "SA",
    };

    /// <summary>
    /// Cash is 10, card 48, bank transfer 42 and mixed 30. Any other mode is reported as 1.
    /// </summary>
    private static string PaymentMeansCodeFor(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "10",
        PaymentMode.Card => "48",
        PaymentMode.BankTransfer => "42",
        PaymentMode.Split => "30",
        _ => "1",
    };

    /// <summary>
    /// Pull the validation / error messages out of a ZATCA response body for the UI / queue.
    /// Reads <c>validationResults.errorMessages</c> (falling back to <c>warningMessages</c>), then a
    /// top-level <c>message</c>, then an <c>errors</c> array. Returns the bare status when nothing is found.
    /// </summary>
    private static string ExtractErrorDetail(string status, string responseJson)
    {
        // An empty or blank body yields just the status.
        if (string.IsNullOrWhiteSpace(responseJson)) return status;
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            var messages = new List<string>();

            if (root.TryGetProperty("validationResults", out var vr))
            {
                CollectMessages(vr, "errorMessages", messages);
                // Warnings are used only when there are no error messages, so errors always take
                // precedence.
                if (messages.Count == 0) CollectMessages(vr, "warningMessages", messages);
            }

            // Each fallback is tried only while nothing has been collected yet, so at most one
            // source supplies the messages.
            if (messages.Count == 0 && root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                messages.Add(message.GetString()!);
            if (messages.Count == 0 && root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var err in errors.EnumerateArray())
                {
                    // Array entries may be plain strings or objects with a message. Objects
                    // without a message property are skipped.
                    if (err.ValueKind == JsonValueKind.String) messages.Add(err.GetString()!);
                    else if (err.TryGetProperty("message", out var em)) messages.Add(em.GetString() ?? err.GetRawText());
                }
            }
            // Duplicates are removed and the rest joined with " | ". For example, status
            // "Rejected" with two messages gives "Rejected: [X] first | [Y] second".
            return messages.Count > 0
                ? $"{status}: {string.Join(" | ", messages.Distinct())}"
                : status;
        }
        catch (JsonException)
        {
            return status;
        }
    }

    /// <summary>
    /// Map our app's VatCategory onto ZATCA's tax-category code:
    /// Standard->S, ZeroRated->Z, Exempt->E; anything else defaults to S.
    /// </summary>
    private static string ToZatcaTaxCategoryCode(VatCategory category) => category switch
    {
        VatCategory.Standard => "S",
        VatCategory.Exempt => "E",
        VatCategory.ZeroRated => "Z",
        _ => "S",
    };

    /// <summary>
    /// Adds each message of one validation-results array to <paramref name="into"/>, prefixed with
    /// its code (or, failing that, its category) in brackets.
    /// </summary>
    private static void CollectMessages(JsonElement validationResults, string arrayName, List<string> into)
    {
        if (!validationResults.TryGetProperty(arrayName, out var array) || array.ValueKind != JsonValueKind.Array) return;

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                into.Add(item.GetString()!);
                continue;
            }
            // Missing message, code and category properties are treated as absent rather than
            // failing.
            var text = item.TryGetProperty("message", out var m) ? m.GetString() : null;
            var code = item.TryGetProperty("code", out var c) ? c.GetString() : null;
            var category = item.TryGetProperty("category", out var cat) ? cat.GetString() : null;
            // An entry without message text is dropped even when it has a code or category.
            if (string.IsNullOrWhiteSpace(text)) continue;

            // The code is preferred over the category as the bracketed prefix. With neither, the
            // message goes in unprefixed.
            var prefix = !string.IsNullOrWhiteSpace(code) ? $"[{code}] "
                : !string.IsNullOrWhiteSpace(category) ? $"[{category}] "
                : "";
            into.Add(prefix + text);
        }
    }

    /// <summary>True when the trimmed value consists of exactly <paramref name="length"/> digits.</summary>
    internal static bool IsDigitsOfLength(string? s, int length)
    {
        // Surrounding whitespace is ignored, so " 12345 " passes for length 5. A null value is
        // always false.
        if (s != null && s.Trim().Length == length)
            return s.Trim().All(char.IsDigit);
        return false;
    }
}
