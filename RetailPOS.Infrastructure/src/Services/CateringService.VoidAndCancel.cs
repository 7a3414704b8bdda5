/*
 * Handles voiding a catering event's final bill, cancelling an event, and building parts of the
 * printed bill. VoidFinalBillAsync voids the event's sales invoice through the sales service, then
 * reloads the event and returns it to Confirmed with no bill. CancelEventAsync refuses events that
 * are cancelled, billed or still have items out. For a positive charge it requires a shift, makes
 * sure the bill products exist through BillProductsAsync, picks a warehouse with
 * MainWarehouseIdAsync, raises a credit invoice, and voids that invoice if saving the cancellation
 * fails. Both methods clear the change tracker around the sales calls so the event is reloaded
 * fresh before it is changed.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>
    /// Makes sure the catering service products exist, creating any that are missing under the catering
    /// services category, sets them active as services at the bill's tax rate, and returns them by code.
    /// </summary>
    private async Task<Dictionary<string, Product>> BillProductsAsync(TaxRate rate, int userId, CancellationToken ct)
    {
        // The product service is needed to create missing products, so billing stops here before
        // any database work.
        if (_products is null)
        {
            throw new InvalidOperationException("Catering billing is not available here.");
        }

        var codes = BillProducts.Select((b) => b.Item1).ToList();
        // Query filters are ignored so soft-deleted or filtered products with these codes are
        // found and revived below, not created again under a duplicate code.
        var existing = await _db.Products.IgnoreQueryFilters()
            .Where((p) => codes.Contains(p.Code))
            .ToListAsync(ct);
        // A code is missing when no found product has it; Item1 is the code and Item2 the English
        // name.
        var missing = BillProducts.Where((b) => existing.All((p) => p.Code != b.Item1)).ToList();
        if (missing.Count > 0)
        {
            var category = await _db.Categories.FirstOrDefaultAsync((c) => c.Name == ServicesCategoryName, ct);
            if (category is null)
            {
                // The category code must be free - try numbered ones until one is.
                var code = "CATSVC";
                // Tries CATSVC, then CATSVC2, CATSVC3 and so on, checking filtered rows too. If
                // CATSVC and CATSVC2 are taken, the loop ends on CATSVC3.
                for (var n = 2; await _db.Categories.IgnoreQueryFilters().AnyAsync((c) => c.Code == code, ct);)
                {
                    code = "CATSVC" + n++;
                }
                category = new Category
                {
                    Code = code,
                    Name = ServicesCategoryName,
                    Description = "Catering bill lines (menu, extra guests, extra dishes, charges, cancellation)",
                };
                _db.Categories.Add(category);
                // Saved at once so category.Id is set before the new products refer to it.
                await _db.SaveChangesAsync(ct);
            }

            // The lowest-Id unit fills all three unit slots of every created product.
            var unit = await _db.Units.AsNoTracking().OrderBy((u) => u.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("No unit exists - add one under Products > Units first.");

            foreach (var (code, english) in missing)
            {
                // Each missing product is created with zero prices, the bill's tax rate and the
                // services category; the arguments follow UpsertProductDto's positional order.
                var id = await _products.CreateAsync(new UpsertProductDto(
                    code, code, english, category.Id, null,
                    unit.Id, unit.Id, unit.Id,
                    0m, 0m, 0m,
                    rate.Id, false, 0m, 0m,
                    null, true, null, null,
                    null, null, null, null, null, null, null, null,
                    null, true, null, null, true), userId, ct);
                // The product is read back through this context so its code and barcode can be set
                // and saved here.
                var created = await _db.Products.FirstAsync((p) => p.Id == id, ct);
                created.Code = code;
                // Use the code as barcode too, unless another product already has it.
                if (!await _db.Products.IgnoreQueryFilters().AnyAsync((p) => p.Barcode == code && p.Id != id, ct))
                {
                    created.Barcode = code;
                }
                await _db.SaveChangesAsync(ct);
            }

            // Queried again so the returned dictionary includes the products just created.
            existing = await _db.Products.IgnoreQueryFilters().Where((p) => codes.Contains(p.Code)).ToListAsync(ct);
        }

        // Every found product, even a deleted or inactive one, is made an active service at the
        // rate passed in, so bill lines always use the current rate.
        foreach (var p in existing)
        {
            p.IsDeleted = false;
            p.IsActive = true;
            p.IsService = true;
            p.TaxRateId = rate.Id;
        }
        await _db.SaveChangesAsync(ct);
        // Keyed by code; ToDictionary throws if two of these products share a code.
        return existing.ToDictionary((p) => p.Code);
    }

    /// <summary>The active warehouse a catering bill is raised on - the main one first.</summary>
    private async Task<int> MainWarehouseIdAsync(CancellationToken ct)
    {
        // Sorting descending on IsMainWarehouse puts the main warehouse first, and ties go to the
        // lowest Id.
        var id = await _db.Warehouses.AsNoTracking()
            .Where((w) => w.IsActive)
            .OrderByDescending((w) => w.IsMainWarehouse).ThenBy((w) => w.Id)
            .Select((w) => w.Id)
            .FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync gives 0 when no active warehouse matches, so 0 is treated as none.
        return id != 0 ? id : throw new InvalidOperationException("No warehouse exists - add one first.");
    }

    /// <summary>
    /// Cancellation charges are raised as sales inside a till shift, so a null shift id stops the
    /// charge before any invoice is made.
    /// </summary>
    private static int RequireShift(int? shiftSessionId) => shiftSessionId is { } id
        ? id
        : throw new InvalidOperationException("Open a till shift first - catering bills are made inside a shift like every sale.");

    /// <summary>
    /// Voids a catering event's final bill through the sales service and puts the event back to
    /// confirmed with no bill, so it can be corrected and billed again.
    /// </summary>
    public async Task<CateringEventDto> VoidFinalBillAsync(
        int eventId, string reason, int userId, CancellationToken ct = default)
    {
        if (_sales is null)
        {
            throw new InvalidOperationException("Catering billing is not available here.");
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidOperationException("Enter the reason for voiding the bill.");
        }

        // Read untracked, only for its number and invoice id.
        var e = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync((x) => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        if (e.SalesInvoiceId is not { } invoiceId)
        {
            throw new InvalidOperationException("Event " + e.EventNo + " has no final bill.");
        }

        // Drop whatever this context tracks before the sales service voids the bill.
        _db.ChangeTracker.Clear();
        // The void reason carries the event number, so a reason of " wrong menu " becomes
        // "Catering " + EventNo + ": wrong menu".
        await _sales.VoidInvoiceAsync(invoiceId, userId, "Catering " + e.EventNo + ": " + reason.Trim(), ct);

        // Cleared again so the event is loaded fresh after the void, not from anything still
        // tracked.
        _db.ChangeTracker.Clear();
        var cleared = await _db.CateringEvents.FirstAsync((x) => x.Id == eventId, ct);
        cleared.SalesInvoiceId = null;
        // With the invoice link and SettledAt cleared, the event counts as unbilled and can be
        // billed again.
        cleared.Status = CateringEventStatus.Confirmed;
        cleared.SettledAt = null;
        await _db.SaveChangesAsync(ct);
        return await GetEventAsync(eventId, ct);
    }

    /// <summary>
    /// Cancels a catering event that is not billed and has no items still out. A non-zero
    /// cancellation charge is raised as a credit sales invoice on the cancellation line; if the
    /// cancellation itself cannot be saved, that invoice is voided again.
    /// </summary>
    public async Task<CateringEventDto> CancelEventAsync(
        int eventId, string reason, decimal cancellationCharge, int userId,
        int? shiftSessionId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidOperationException("Enter the reason for cancelling.");
        }
        // A zero charge is allowed and cancels the event without any invoice.
        if (cancellationCharge < 0m)
        {
            throw new InvalidOperationException("The cancellation charge cannot be negative.");
        }

        // Customer is loaded for its TaxExempt flag, which sets the tax on the charge line.
        var e = await _db.CateringEvents.AsNoTracking()
            .Include((x) => x.Customer)
            .FirstOrDefaultAsync((x) => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        if (e.Status == CateringEventStatus.Cancelled)
        {
            throw new InvalidOperationException("Event " + e.EventNo + " is already cancelled.");
        }
        // A billed event has to go through VoidFinalBillAsync first.
        if (e.SalesInvoiceId is not null)
        {
            throw new InvalidOperationException(
                "Event " + e.EventNo + " is already billed - void its bill first.");
        }

        // Items sent out for the event must come back first.
        var moved = await OpenItemsAsync(eventId, ct);
        // A null list and an empty list both let the cancellation go ahead.
        if (moved is not null && moved.Count > 0)
        {
            throw new InvalidOperationException(
                "Take back the items sent for " + e.EventNo + " first: " + string.Join(", ", moved) + ".");
        }

        SalesInvoiceResultDto? invoice = null;
        if (cancellationCharge > 0m)
        {
            // The sales service is only checked when there is a charge, so a free cancellation
            // works without it.
            if (_sales is null)
            {
                throw new InvalidOperationException("Catering billing is not available here.");
            }
            var shift = RequireShift(shiftSessionId);
            var rate = await BillTaxRateAsync(ct);
            var prices = await BillProductsAsync(rate, userId, ct);
            var product = prices[CancelProductCode];
            var warehouseId = await MainWarehouseIdAsync(ct);
            // One credit invoice with one line: quantity 1 of the cancellation product at the
            // charge as unit price, taxed at the bill rate, or 0 for a tax-exempt customer.
            invoice = await _sales.CreateInvoiceAsync(new CreateSalesInvoiceDto(
                e.CustomerId, warehouseId, shift, userId,
                "Retail Price", 0m, "Credit", 0m,
                "Catering " + e.EventNo + " cancelled: " + reason.Trim(),
                [new SalesInvoiceLineInputDto(
                    product.Id, null, 1m, product.BaseUnitId, cancellationCharge, 0m,
                    e.Customer.TaxExempt ? 0m : rate.Rate, true, 0m, null, null, 0m)],
                false, true, false, null, true, null, null, null, null), ct);
        }

        // The charge invoice is voided again if the cancellation cannot be saved.
        try
        {
            // Cleared so the event is loaded fresh after the invoice call.
            _db.ChangeTracker.Clear();
            var cancelledEvent = await _db.CateringEvents.FirstAsync((x) => x.Id == eventId, ct);
            cancelledEvent.Status = CateringEventStatus.Cancelled;
            // Local time, not UTC.
            cancelledEvent.CancelledAt = DateTime.Now;
            cancelledEvent.CancelReason = reason.Trim();
            cancelledEvent.CancellationInvoiceId = invoice?.Id;
            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // Clearing drops the unsaved cancellation changes before the compensating void runs on
            // this context.
            _db.ChangeTracker.Clear();
            if (invoice is not null && _sales is not null)
            {
                // CancellationToken.None lets the void run even when ct caused the failure. Errors
                // from the void are swallowed so the original exception is what gets rethrown.
                try { await _sales.VoidInvoiceAsync(invoice.Id, userId,
                    "Catering " + e.EventNo + " cancellation could not be saved", CancellationToken.None); }
                catch { }
            }
            throw;
        }

        return await GetEventAsync(eventId, ct);
    }

    /// <summary>
    /// The money column of a bill or a guest bill. With ZATCA enabled every amount shows two
    /// decimals; otherwise a whole amount shows none.
    /// </summary>
    private async Task<Func<decimal, string>> MoneyFormatAsync(BillShopDto shop, CancellationToken ct)
    {
        // Any enabled ZATCA settings row switches every amount to two decimals.
        var z = await _db.ZatcaSettings.AsNoTracking().AnyAsync((s) => s.IsEnabled, ct);
        var symbol = string.IsNullOrWhiteSpace(shop.CurrencySymbol) ? "" : shop.CurrencySymbol + " ";
        // Uses the current culture. Without ZATCA, 1500 shows as "1,500" and 12.5 as "12.50"; with
        // ZATCA, 1500 shows as "1,500.00". A blank currency symbol leaves no leading space.
        return (decimal v) => symbol + v.ToString(z || decimal.Round(v) != v ? "N2" : "N0");
    }

    /// <summary>
    /// The local name is used for any language but "en", and only when it is not blank.
    /// </summary>
    private static string DishName(CateringEventDishDto d, string language) =>
        language != "en" && !string.IsNullOrWhiteSpace(d.NameLocal) ? d.NameLocal! : d.Name;

    /// <summary>The top block of the bill and of the guest bill: who, where, what.</summary>
    private static List<(string, string)> EventInfo(CateringEventDto e, Words w)
    {
        // Phone falls back from the contact phone to the customer phone, then to empty. The date
        // uses the invariant culture, so day and month names stay English. Venue is the name, with
        // ", address" added when an address is given, or else the address alone. Guests of 100
        // with 20 extra shows "100 + 20".
        var info = new List<(string, string)>
        {
            (w.P("EventNo", "Event no."), e.EventNo),
            (w.P("Client", "Client"), e.CustomerName),
            (w.P("Event", "Event"), e.Title),
            (w.P("Phone", "Phone"), e.ContactPhone ?? e.CustomerPhone ?? ""),
            (w.P("EventType", "Type"), w.EventType(e.EventType)),
            (w.P("Date", "Date"), e.EventDate.ToString("dddd dd MMM yyyy", CultureInfo.InvariantCulture)),
            (w.P("Time", "Time"), w.Slot(e.Slot) + "  " + e.StartTime.ToString("HH:mm") + " - " + e.EndTime.ToString("HH:mm")),
            (w.P("Venue", "Venue"), e.VenueName is null ? e.VenueAddress ?? ""
                : e.VenueName + (string.IsNullOrWhiteSpace(e.VenueAddress) ? "" : ", " + e.VenueAddress)),
            (w.P("Guests", "Guests"), e.Price.Guarantee + (e.Price.ExtraGuests > 0 ? " + " + e.Price.ExtraGuests : "")),
        };
        // The contact person row appears only when one is given.
        if (!string.IsNullOrWhiteSpace(e.ContactPerson))
        {
            info.Add((w.P("Contact", "Contact person"), e.ContactPerson));
        }

        return info;
    }

    /// <summary>The menu table - the dish's name, its category and what it is.</summary>
    private static CateringPrintRenderer.Section MenuSection(CateringEventDto e, Words w, string language)
    {
        // The third column joins the live-station and extra-dish labels with two spaces and drops
        // empty ones: a dish that is both shows "Live station  Extra dish", and a dish that is
        // neither shows "".
        var rows = e.Dishes.Select((d) => (IReadOnlyList<string>)new[]
        {
            DishName(d, language),
            w["Catering.DishCategory." + d.Category, d.Category],
            string.Join("  ", new[] { d.IsLiveStation ? w.P("LiveStation", "Live station") : "", d.IsExtra ? w.P("ExtraDish", "Extra dish") : "" }
                .Where((x) => x.Length > 0)),
        }).ToList();
        // The title is the package name, or "Menu" when there is none, followed by "  -  Menu".
        // The three columns get width weights of 5, 3 and 2.
        return new CateringPrintRenderer.Section(
            (e.PackageName ?? w.P("Menu", "Menu")) + "  -  " + w.P("Menu", "Menu"),
            new[] { w.P("Dish", "Dish"), w.P("Category", "Category"), "" },
            new[] { 5f, 3f, 2f },
            rows,
            null,
            w.P("NoDishes", "Menu to be agreed."));
    }
}
