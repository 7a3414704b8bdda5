using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using CS = RetailPOS.Application.DTOs.CreateSalesInvoiceDto;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public async Task<CateringEventDto> CreateFinalBillAsync(
        int eventId, int userId, int? shiftSessionId, CancellationToken ct)
    {
        // Billing needs the sales service to produce the invoice; without it, fail with a clear message.
        if (_sales is null)
        {
            throw new InvalidOperationException("Catering billing is not available here.");
        }

        var sessionId = RequireShift(shiftSessionId);

        var e = await _db.CateringEvents
                         .Include(x => x.Dishes).ThenInclude(d => d!.Dish)
                         .Include(x => x.Customer) // tax exemption
                         .AsNoTracking()
                         .FirstOrDefaultAsync(x => x.Id == eventId, ct)
                        ?? throw new InvalidOperationException("Event not found.");

        if (e.Status == CateringEventStatus.Cancelled)
        {
            throw new InvalidOperationException($"Event {e.EventNo} is cancelled.");
        }

        if (e.SalesInvoiceId is not null)
        {
            // A settled event must not be billed twice.
            throw new InvalidOperationException($"Event {e.EventNo} already has its final bill.");
        }

        // Any status at or past Confirmed may be billed. The invoice check above stops a second
        // bill.
        if (e.Status < CateringEventStatus.Confirmed)
        {
            throw new InvalidOperationException($"Confirm event {e.EventNo} before making its final bill.");
        }

        var pricing = await PriceAsync(e, ct);
        var tax = await BillTaxRateAsync(ct);
        var products = await BillProductsAsync(tax, userId, ct);

        var taxPct = e.Customer!.TaxExempt ? 0m : tax.Rate;

        var lines = new List<SalesInvoiceLineInputDto>();

        void Add(string code, decimal quantity, decimal unitPrice)
        {
            // Zero-quantity lines are skipped. If every quantity is zero, the event fails the
            // empty-bill check below.
            if (quantity == 0)
            {
                return;
            }

            var product = products[code];

            lines.Add(new SalesInvoiceLineInputDto(
                ProductId: product.Id,
                ProductBatchId: product.TracksBatches ? product.Batches.First().Id : null,
                Qty: quantity,
                UnitId: product.SalesUnitId,
                UnitPrice: unitPrice,
                // The agreed quote already accounts for any discount, so nothing is knocked off.
                DiscountPct: 0,
                TaxPct: taxPct));
        }

        Add(MenuProductCode, pricing.MenuUnits, e.UnitPrice);
        Add(ExtraGuestsProductCode, pricing.ExtraGuests, e.ExtraGuestRate);

        foreach (var d in e.Dishes!.Where(d => d.IsExtra && !d.IsDeleted))
        {
            // Each extra dish gets its own line, charged per billable guest. Deleted dishes are
            // left off.
            Add(ExtraDishProductCode, pricing.BillableGuests, d.PricePerHead);
        }

        // Ordering by Id gives the charge lines a stable order.
        var invoiceExtras = await _db.CateringEventCharges
                                     .AsNoTracking()
                                     .Where(c => c.EventId == e.Id)
                                     .OrderBy(c => c.Id)
                                     .ToListAsync(ct);

        foreach (var inv in invoiceExtras)
        {
            Add(ChargeProductCode, inv.Quantity, inv.Rate);
        }

        if (lines.Count == 0)
        {
            throw new InvalidOperationException(
                $"Event {e.EventNo} has nothing to bill - set its price first.");
        }

        // A missing settings row counts as prices excluding VAT. For example, a discount of 50 at
        // 15% becomes 57.50 on the invoice.
        var includesVat = await _db.ZatcaSettings.AsNoTracking()
                                   .Select(s => s.PricesIncludeVat)
                                   .FirstOrDefaultAsync(ct) == true;

        // When prices exclude VAT, the discount is grossed up by the tax rate so it comes off the taxed total.
        var finalDiscount = includesVat || pricing.Discount <= 0
            ? pricing.Discount
            : Math.Round(pricing.Discount * (1m + taxPct / 100m), 2, MidpointRounding.AwayFromZero);

        // For example, a guarantee of 100 with 5 extra guests reads "Guests 100 + 5 extra".
        var payment = $"Catering {e.EventNo} | {e.Title} | {e.EventDate:dd MMM yyyy} | Guests {pricing.Guarantee}"
                    + (pricing.ExtraGuests > 0 ? $" + {pricing.ExtraGuests} extra" : "");

        var sales = _sales;
        var customerId = e.CustomerId;
        var warehouseId = await MainWarehouseIdAsync(ct);
        var invoice = await sales.CreateInvoiceAsync(new CS(
            customerId,
            warehouseId,
            // Recorded to the open shift.
            sessionId,
            userId,
            "Retail Price", // the shipped default price list
            finalDiscount,
            "Credit",
            0,
            payment,
            lines,
            false,
            true,
            false,
            null,
            true,
            null,
            null,
            null,
            null)
            , ct);

        try
        {
            // Clear the change tracker and re-read the event before stamping the invoice on it.
            _db.ChangeTracker.Clear();

            // The event was read untracked, so it is loaded again with tracking. Clearing first
            // keeps anything left tracked by invoice creation out of this save.
            var entity = await _db.CateringEvents.FirstAsync(x => x.Id == eventId, ct);
            entity.SalesInvoiceId = invoice.Id;

            // Mark the event completed once it is billed.
            entity.Status = CateringEventStatus.Completed;
            // An earlier completion time is kept if one is already set.
            entity.CompletedAt ??= DateTime.Now;

            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // The invoice is already posted; void it so the bill can be retried, then rethrow the cause.
            _db.ChangeTracker.Clear();

            // The void runs with CancellationToken.None so a cancelled request still removes the
            // invoice. A failed void is swallowed so that the original error is the one rethrown.
            try { await _sales.VoidInvoiceAsync(invoice.Id, userId, $"Catering {e.EventNo} bill could not be saved", CancellationToken.None); } catch { }
            throw;
        }

        // Settle the event now if it is already paid in full; the bill is saved, so a failure here keeps it.
        await SettleIfPaidAsync(eventId, ct);
        return await GetEventAsync(eventId, ct);
    }
}
