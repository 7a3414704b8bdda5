/*
 * Builds the PDFs for one catering event: a quotation, an account or bill, a payment or refund
 * receipt, and a kitchen sheet. Each renderer loads the event, and the account or payment where it
 * needs them, through other members of this partial class. It turns the figures into text rows
 * with a shop money formatter and labels from a Words lookup, then passes a
 * CateringPrintRenderer.Doc to CateringPrintRenderer.File. The quotation and bill build the same
 * price rows. The two Send methods render the same PDF, hand it to the WhatsApp client and return
 * an error text, or null on success.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Catering prints - quotation, bill, receipt and kitchen sheet PDFs rendered via
/// <see cref="CateringPrintRenderer"/>.
/// </summary>
public partial class CateringService : ICateringService
{
    /// <summary>
    /// One price row per one-off charge line of the event.
    /// </summary>
    private async Task AddChargeRowsAsync(int eventId, List<IReadOnlyList<string>> rows,
        Func<decimal, string> money, Words w, CancellationToken ct)
    {
        // Rows are appended after whatever the caller already added, so charges always print below
        // the menu and dish rows. The label is looked up under "Catering.ChargeKind." plus the
        // kind, with the raw kind passed as the second argument. The quantity uses "0.##", so 3
        // prints as "3" and 1.256 as "1.26".
        var charges = await GetChargesAsync(eventId, ct);
        foreach (var c in charges)
        {
            rows.Add(new[]
            {
                w["Catering.ChargeKind." + c.Kind, c.Kind] + ": " + c.Description,
                c.Quantity.ToString("0.##"), money(c.Rate), money(c.Amount),
            });
        }
    }

    public async Task<CateringPrintFileDto> RenderQuotationAsync(int eventId,
        BillShopDto shop, string language,
        IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        // A missing event throws. A cancelled event cannot be quoted, while RenderBillAsync still
        // renders one.
        var e = await GetEventAsync(eventId, ct) ?? throw new InvalidOperationException("Event not found.");
        if (e.Status == "Cancelled")
        {
            throw new InvalidOperationException("Event " + e.EventNo + " is cancelled.");
        }
        // The same Words and money formatter are passed into every helper below, so all rows share
        // one language and currency format.
        var w = new Words(words);
        var money = await MoneyFormatAsync(shop, ct);
        var settings = await GetSettingsAsync(ct);

        // The quoted price
        var p = e.Price;
        var pricing = new List<IReadOnlyList<string>>();

        var unit = w.Unit(e.PricingUnit);
        // The first row is the package name, or the translated "Menu" when there is none, followed
        // by the pricing unit in brackets. Its quantity is MenuUnits printed without decimals.
        pricing.Add(new[] { (e.PackageName ?? w.P("Menu", "Menu")) + " (" + unit + ")", p.MenuUnits.ToString("N0"), money(e.UnitPrice), money(p.MenuAmount) });
        // The extra-guest row appears only when the price has extra guests beyond the base count.
        if (p.ExtraGuests > 0)
        {
            pricing.Add(new[] { w.P("ExtraGuests", "Extra guests"), p.ExtraGuests.ToString("N0"), money(e.ExtraGuestRate), money(p.ExtraGuestsAmount) });
        }
        foreach (var d in e.Dishes.Where(d => d.IsExtra))
        {
            // The extra-dish amount is worked out here, not read from the price: per-head price
            // times billable guests, rounded to 2 decimals. For example, 3.333 × 7 guests =
            // 23.331, which prints as 23.33.
            pricing.Add(new[] { w.P("ExtraDish", "Extra dish") + ": " + DishName(d, language), p.BillableGuests.ToString("N0"), money(d.PricePerHead), money(decimal.Round(d.PricePerHead * p.BillableGuests, 2)) });
        }
        await AddChargeRowsAsync(e.Id, pricing, money, w, ct);

        var totals = new List<(string Label, string Value, bool Bold)>();
        // The discount row is shown only when it is positive, written with a leading "- ".
        if (p.Discount > 0)
        {
            totals.Add((w.P("Discount", "Discount"), "- " + money(p.Discount), false));
        }
        totals.Add((w.P("Total", "Total"), money(p.Total), true));
        // The per-guest figure is Total divided by Guarantee. For example, 10000 / 150 gives
        // 66.67. It is skipped for fixed pricing, and the Guarantee > 0 test also keeps the
        // decimal division from throwing on zero.
        if (p.Guarantee > 0 && e.PricingUnit != "Fixed")
        {
            totals.Add((w.P("PerGuest", "Per guest"), money(decimal.Round(p.Total / p.Guarantee, 2)), false));
        }
        // The advance and balance rows appear only after money has been received. The balance is
        // clamped at zero, so a total of 5000 with 6000 paid shows 0.
        if (e.Paid > 0)
        {
            totals.Add((w.P("Paid", "Advance received"), money(e.Paid), false));
            totals.Add((w.P("Due", "Balance"), money(Math.Max(0, p.Total - e.Paid)), true));
        }
        // The tax note is a label-only row with an empty value.
        totals.Add((w.P("TaxNote", "Tax extra as applicable"), "", false));

        // The quotation has no banner and two sections, the menu then the price table. The terms
        // come from the settings text, split on newlines, trimmed so "\r" endings disappear, with
        // blank lines dropped.
        var doc = new CateringPrintRenderer.Doc(
            w.P("Quotation", "Quotation"),
            null,
            EventInfo(e, w),
            new[] { MenuSection(e, w, language),
                new CateringPrintRenderer.Section(
                    w.P("Price", "Price"),
                    new[] { w.P("Item", "Item"), w.P("Qty", "Qty"), w.P("Rate", "Rate"), w.P("Amount", "Amount") },
                    new[] { 6f, 1.5f, 2f, 2.5f },
                    pricing,
                    new[] { 1, 2, 3 },
                    null),
            },
            totals,
            settings.QuotationTerms.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0).ToList(),
            w.P("Terms", "Terms and conditions"),
            new[] { w.P("ClientSignature", "Client signature"), w.P("ForCaterer", "For the caterer") },
            w.P("Page", "Page"));

        return CateringPrintRenderer.File("Quotation-" + e.EventNo + ".pdf", doc, shop, language);
    }

    public async Task<string?> SendQuotationAsync(int eventId, string? phone, BillShopDto shop,
        string language, IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        // These checks return an error text before anything is rendered, so a missing phone or
        // WhatsApp client costs no PDF work.
        if (string.IsNullOrWhiteSpace(phone))
        {
            return "No phone number for this client.";
        }
        if (_whatsApp == null)
        {
            return "WhatsApp is not set up.";
        }
        // Rendering sits outside the try block, so "Event not found" or a cancelled-event
        // exception reaches the caller instead of becoming an error text.
        var file = await RenderQuotationAsync(eventId, shop, language, words, ct);
        // The English shop name is used unless it is blank, in which case the Arabic name is used.
        var shopName = string.IsNullOrWhiteSpace(shop.NameEn) ? shop.NameAr : shop.NameEn;
        string? error;
        try
        {
            // The caption is the shop name plus the file name without ".pdf", for example "Shop -
            // Quotation-E12".
            error = await _whatsApp.SendDocumentAsync(phone.Trim(), file.Pdf, file.FileName,
                shopName + " - " + file.FileName.Replace(".pdf", ""), ct);
        }
        catch (Exception ex)
        {
            // An exception from the send is turned into its message, so callers get one contract:
            // null for success, text for failure.
            error = ex.Message;
        }
        if (error == null)
        {
            // The event is marked as quoted only after a send that reported no error.
            await MarkQuotedAsync(eventId, ct);
        }
        return error;
    }
    public async Task<CateringPrintFileDto> RenderBillAsync(int eventId, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        var e = await GetEventAsync(eventId, ct) ?? throw new InvalidOperationException("Event not found.");
        // Unlike the quotation, the bill needs the account for its payments, invoice numbers and
        // balances.
        var account = await GetAccountAsync(eventId, ct);
        var w = new Words(words);
        Func<decimal, string> money = await MoneyFormatAsync(shop, ct);

        var p = e.Price;
        var charges = new List<IReadOnlyList<string>>();
        // For a cancelled event the charge table is left empty, and its section carries the
        // cancelled note instead.
        if (e.Status != "Cancelled")
        {
            var unit = w.Unit(e.PricingUnit);
            charges.Add(new[] { (e.PackageName ?? w.P("Menu", "Menu")) + " (" + unit + ")", p.MenuUnits.ToString("N0"), money(e.UnitPrice), money(p.MenuAmount) });
            if (p.ExtraGuests > 0)
            {
                charges.Add(new[] { w.P("ExtraGuests", "Extra guests"), p.ExtraGuests.ToString("N0"), money(e.ExtraGuestRate), money(p.ExtraGuestsAmount) });
            }
            foreach (var d in e.Dishes.Where(d => d.IsExtra))
            {
                charges.Add(new[] { w.P("ExtraDish", "Extra dish") + ": " + DishName(d, language), p.BillableGuests.ToString("N0"), money(d.PricePerHead), money(decimal.Round(d.PricePerHead * p.BillableGuests, 2)) });
            }
            await AddChargeRowsAsync(e.Id, charges, money, w, ct);
        }

        // Each payment becomes a row of date, receipt number, kind, mode and amount. Refund
        // amounts get a "- " prefix so they read as money going out.
        var payments = account.Payments.Select(x => (IReadOnlyList<string>)new[]
        {
            x.PaidAt.ToString("dd/MM/yyyy"),
            x.ReceiptNo,
            w["Catering.PayKind." + x.Kind, x.Kind],
            w["Catering.PayMode." + x.PaymentMode, x.PaymentMode],
            (x.Kind == "Refund" ? "- " : "") + money(x.Amount),
        }).ToList();

        var totals = new List<(string Label, string Value, bool Bold)>();
        // Once a tax invoice or a cancellation invoice exists, the total shown is the billed
        // amount. Before that, the quoted total is shown.
        if (account.InvoiceNo != null || account.CancellationInvoiceNo != null)
        {
            // The discount is listed only under a real tax invoice, not when only a cancellation
            // invoice exists. Tax is listed when InvoiceTax has a value above zero.
            if (p.Discount > 0 && account.InvoiceNo != null)
            {
                totals.Add((w.P("Discount", "Discount"), "- " + money(p.Discount), false));
            }
            if (account.InvoiceTax is { } vat && vat > 0)
            {
                totals.Add((w.P("Tax", "Tax"), money(vat), false));
            }
            totals.Add((w.P("BillTotal", "Bill total"), money(account.Billed), true));
        }
        else
        {
            if (p.Discount > 0)
            {
                totals.Add((w.P("Discount", "Discount"), "- " + money(p.Discount), false));
            }
            totals.Add((w.P("Total", "Total"), money(account.QuotedTotal), true));
        }
        totals.Add((w.P("Paid", "Paid"), money(account.Paid), false));
        totals.Add((w.P("Due", "Balance"), money(account.Due), true));
        // The pay-back line is shown only when a positive refundable amount exists and the event
        // is either invoiced or cancelled.
        if (account.CanRefund > 0 && (account.InvoiceNo != null || e.Status == "Cancelled"))
        {
            totals.Add((w.P("ToRefund", "To pay back"), money(account.CanRefund), false));
        }

        // The event info is extended with whichever invoice numbers exist, so both can appear on
        // one bill.
        var info = EventInfo(e, w);
        if (account.InvoiceNo != null)
        {
            info.Add((w.P("InvoiceNo", "Tax invoice no."), account.InvoiceNo));
        }
        if (account.CancellationInvoiceNo != null)
        {
            info.Add((w.P("CancellationInvoice", "Cancellation invoice"), account.CancellationInvoiceNo));
        }

        // The title reads "Event account" until a tax invoice number exists, then "Event bill".
        // Cancelled events get a banner. There are no terms and no terms heading.
        var doc = new CateringPrintRenderer.Doc(
            account.InvoiceNo == null ? w.P("EventAccount", "Event account") : w.P("EventBill", "Event bill"),
            e.Status == "Cancelled" ? w.P("CancelledBanner", "CANCELLED") : null,
            info,
            new[]
            {
                new CateringPrintRenderer.Section(
                    w.P("BillDetails", "Bill details"),
                    new[] { w.P("Item", "Item"), w.P("Qty", "Qty"), w.P("Rate", "Rate"), w.P("Amount", "Amount") },
                    new[] { 6f, 1.5f, 2f, 2.5f },
                    charges, new[] { 1, 2, 3 },
                    e.Status == "Cancelled" ? w.P("CancelledNote", "This booking was cancelled.") : null),
                new CateringPrintRenderer.Section(
                    w.P("Payments", "Payments"),
                    new[] { w.P("Date", "Date"), w.P("ReceiptNo", "Receipt no."), w.P("Kind", "For"), w.P("Method", "Method"), w.P("Amount", "Amount") },
                    new[] { 2f, 2.5f, 2f, 2f, 2.5f },
                    payments, new[] { 4 },
                    w.P("NoPayments", "No payments yet.")),
            },
            totals,
            Array.Empty<string>(),
            null,
            new[] { w.P("ClientSignature", "Client signature"), w.P("ForCaterer", "For the caterer") },
            w.P("Page", "Page"));

        return CateringPrintRenderer.File("Bill-" + e.EventNo + ".pdf", doc, shop, language);
    }

    /// <summary>
    /// This follows the same steps as SendQuotationAsync but changes no state after a successful
    /// send.
    /// </summary>
    public async Task<string?> SendBillAsync(int eventId, string? phone, BillShopDto shop,
        string language, IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return "No phone number for this client.";
        }
        if (_whatsApp == null)
        {
            return "WhatsApp is not set up.";
        }
        var file = await RenderBillAsync(eventId, shop, language, words, ct);
        var shopName = string.IsNullOrWhiteSpace(shop.NameEn) ? shop.NameAr : shop.NameEn;
        try
        {
            // The client's result is returned directly, and an exception is reported as its
            // message.
            return await _whatsApp.SendDocumentAsync(phone.Trim(), file.Pdf, file.FileName,
                shopName + " - " + file.FileName.Replace(".pdf", ""), ct);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<CateringPrintFileDto> RenderReceiptAsync(int paymentId, BillShopDto shop,
        string language, IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        // The payment is read without tracking, since it is only displayed. Its EventId then
        // drives both the event and account lookups.
        var pay = await _db.CateringPayments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == paymentId, ct)
            ?? throw new InvalidOperationException("Payment not found.");
        var e = await GetEventAsync(pay.EventId, ct) ?? throw new InvalidOperationException("Event not found.");
        var account = await GetAccountAsync(pay.EventId, ct);
        var w = new Words(words);
        var money = await MoneyFormatAsync(shop, ct);
        // The refund flag switches both the document title and the label of the first total.
        var isRefund = pay.Kind == CateringPaymentKind.Refund;

        // The event's own date is labelled "Date (Event)" so it is not confused with the payment
        // time above it.
        var info = new List<(string Label, string Value)>
        {
            (w.P("ReceiptNo", "Receipt no."), pay.ReceiptNo),
            (w.P("Date", "Date"), pay.PaidAt.ToString("dd/MM/yyyy HH:mm")),
            (w.P("Client", "Client"), e.CustomerName),
            (w.P("EventNo", "Event no."), e.EventNo + "  " + e.Title),
            (w.P("Date", "Date") + " (" + w.P("Event", "Event") + ")", e.EventDate.ToString("dd MMM yyyy")),
            (w.P("Kind", "For"), w["Catering.PayKind." + pay.Kind, pay.Kind.ToString()]),
            (w.P("Method", "Method"), w["Catering.PayMode." + pay.PaymentMode, pay.PaymentMode]),
        };
        // Notes are added only when they are not blank.
        if (!string.IsNullOrWhiteSpace(pay.Notes))
        {
            info.Add((w.P("Notes", "Notes"), pay.Notes!));
        }
        // The first line is this payment's own amount. Paid and Balance come from the event's
        // account as loaded here, not from this payment.
        var totals = new List<(string Label, string Value, bool Bold)>
        {
            (isRefund ? w.P("Refunded", "Paid back") : w.P("Received", "Received"), money(pay.Amount), true),
            (w.P("Paid", "Paid"), money(account.Paid), false),
            (w.P("Due", "Balance"), money(account.Due), true),
        };

        var doc = new CateringPrintRenderer.Doc(
            isRefund ? w.P("RefundVoucher", "Refund voucher") : w.P("PaymentReceipt", "Payment receipt"),
            null,
            info, Array.Empty<CateringPrintRenderer.Section>(), totals,
            Array.Empty<string>(), null,
            new[] { w.P("ReceivedBy", "Received by"), w.P("ClientSignature", "Client signature") },
            w.P("Page", "Page"));

        // The file is named after the receipt number alone.
        return CateringPrintRenderer.File(pay.ReceiptNo + ".pdf", doc, shop, language);
    }
    public async Task<CateringPrintFileDto> RenderKitchenSheetAsync(int eventId, int? guests,
        BillShopDto shop, string language,
        IReadOnlyDictionary<string, string>? words, CancellationToken ct = default)
    {
        // The optional guest count is passed straight to GetKitchenSheetAsync. The number printed
        // below is whatever count the sheet reports.
        var sheet = await GetKitchenSheetAsync(eventId, guests, ct);
        var e = await GetEventAsync(eventId, ct);
        var w = new Words(words);

        var info = EventInfo(e!, w);
        // The extra "Cook for" row tells the kitchen the quantity basis for the ingredient
        // figures.
        info.Add((w.P("CookFor", "Cook for"), sheet.Guests.ToString("N0") + " " + w.P("GuestsWord", "guests")));

        // The third column has no heading. It carries the live-station label, or nothing.
        var menu = new CateringPrintRenderer.Section(
            w.P("Menu", "Menu"),
            new[] { w.P("Dish", "Dish"), w.P("Category", "Category"), "" },
            new[] { 5f, 3f, 2f },
            sheet.Dishes.Select(d => (IReadOnlyList<string>)new[]
            {
                DishName(d, language), w["Catering.DishCategory." + d.Category, d.Category],
                d.IsLiveStation ? w.P("LiveStation", "Live station") : "",
            }).ToList(),
            null,
            null);

        // Each ingredient row shows required, issued, on-hand and to-buy quantities plus the
        // dishes that use it. A to-buy value of zero or less prints "-".
        var shopping = new CateringPrintRenderer.Section(
            w.P("Ingredients", "Ingredients"),
            new[] { w.P("Ingredient", "Ingredient"), w.P("Unit", "Unit"),
                w.P("Required", "Needed"), w.P("Issued", "Sent"), w.P("InStock", "In stock"),
                w.P("ToBuy", "To buy"), w.P("UsedIn", "For") },
            new[] { 3.5f, 1.2f, 1.4f, 1.4f, 1.4f, 1.4f, 3.5f },
            sheet.Lines.Select(l => (IReadOnlyList<string>)new[]
            {
                l.Name, l.UnitName, Qty(l.Required), Qty(l.Issued), Qty(l.OnHand),
                l.ToBuy > 0 ? Qty(l.ToBuy) : "-", string.Join(", ", l.Dishes),
            }).ToList(),
            new[] { 2, 3, 4, 5 },
            w.P("NoRecipes", "The dishes have no recipes yet - add them in Dishes & Recipes."));

        // The kitchen notes are split into lines the same way as the quotation terms, and produce
        // no lines when blank.
        var notes = string.IsNullOrWhiteSpace(sheet.KitchenNotes)
            ? Array.Empty<string>()
            : sheet.KitchenNotes.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        // The kitchen sheet has no totals block, so it passes an empty totals array. The signature
        // lines are for the head cook and the store.
        var doc = new CateringPrintRenderer.Doc(
            w.P("KitchenSheet", "Kitchen sheet"), null, info,
            new[] { menu, shopping },
            Array.Empty<(string, string, bool)>(),
            notes, w.P("KitchenNotes", "Notes for the kitchen"),
            new[] { w.P("Chef", "Head cook"), w.P("Storekeeper", "Store") },
            w.P("Page", "Page"));

        return CateringPrintRenderer.File("Kitchen-" + e!.EventNo + ".pdf", doc, shop, language);
    }
}
