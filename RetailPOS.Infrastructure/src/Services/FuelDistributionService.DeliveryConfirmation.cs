/*
 * Confirms a draft fuel delivery by raising a sales invoice for it and then finalizing the
 * delivery against that invoice. The delivery is first stored as Saving with the confirming user,
 * then the invoice is built from the trip, customer, product and payment details and sent to the
 * sales service. If invoicing throws, the delivery is reset to Draft and the error is rethrown. On
 * success a fresh copy of the delivery is finalized with the new invoice id.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    private async Task<FuelDeliveryDto> ConfirmDeliveryLockedAsync(int deliveryId, int shiftSessionId, int userId, CancellationToken ct)
    {
        var delivery = await _db.FuelDeliveries.FirstOrDefaultAsync(d => d.Id == deliveryId, ct)
                       ?? throw new KeyNotFoundException("Delivery not found.");
        // An already invoiced delivery returns its current view instead of an error, so a repeated
        // confirmation does not fail.
        if (delivery.Status == FuelDeliveryStatus.Invoiced) return await GetDeliveryAsync(deliveryId, ct);
        if (delivery.Status != FuelDeliveryStatus.Draft)
            throw new InvalidOperationException($"Delivery {delivery.DeliveryNo} is {delivery.Status} - only a draft can be confirmed.");
        // FirstAsync throws if the trip, customer or product row is missing, unlike the delivery
        // lookup, which raises KeyNotFoundException.
        var trip = await _db.FuelTrips.AsNoTracking().Include(t => t.Tanker).Include(t => t.Driver)
                       .FirstAsync(t => t.Id == delivery.FuelTripId, ct);
        if (!IsActive(trip.Status)) throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status}.");
        var customer = await _db.Customers.AsNoTracking().FirstAsync(c => c.Id == delivery.CustomerId, ct);
        var product = await _db.Products.AsNoTracking().Include(p => p.TaxRate).FirstAsync(p => p.Id == delivery.ProductId, ct);
        // Marked Saving before the invoice, so a confirmation cut off before its invoice is put back
        // to draft (or finished against the invoice it made) by the recovery, never left Confirmed.
        delivery.Status = FuelDeliveryStatus.Saving;
        delivery.ConfirmedByUserId = userId;
        await _db.SaveChangesAsync(ct);

        // Tax-exempt customers get a zero rate. Otherwise the product's rate applies, or zero when
        // the product has no tax rate.
        var taxRate = customer.TaxExempt ? 0m : (product.TaxRate?.Rate ?? 0m);
        var noteTag = SaleNoteTag(delivery.DeliveryNo);
        var note = $"{noteTag} Trip {trip.TripNo} | Tanker {trip.Tanker?.Code} ({trip.Tanker?.RegistrationNo})"
                   + (trip.Driver == null ? "" : $" | Driver {trip.Driver.FullName}")
                   + (string.IsNullOrWhiteSpace(delivery.CustomerPoNo) ? "" : $" | PO {delivery.CustomerPoNo}");
        // Any positive amount received gives a Split invoice with one payment part for that
        // amount. For example, an AmountReceived of 0 gives Credit, an AmountPaid of 0 and no
        // payment parts.
        var paid = delivery.AmountReceived > 0m;
        var invoiceDto = new CreateSalesInvoiceDto(
            CustomerId: delivery.CustomerId,
            WarehouseId: trip.Tanker.WarehouseId,     // no stock move, but the receipt carries a printer
            ShiftSessionId: shiftSessionId,
            SalesPersonUserId: userId,
            PriceType: "Retail Price",
            DiscountAmount: delivery.DiscountAmount,
            PaymentMode: paid ? "Split" : "Credit",
            AmountPaid: paid ? delivery.AmountReceived : 0m,
            Notes: note,
            Lines: new[]
            {
                new SalesInvoiceLineInputDto(product.Id, null, delivery.QuantityLiters, product.BaseUnitId,
                                             delivery.Rate, 0m, taxRate, false)
            },
            false,
            false,
            false,
            null,
            false,
            paid
                ? new[] { new PaymentPartDto(delivery.PaymentMode, delivery.AmountReceived, delivery.PaymentReference, delivery.MoneyAccountId) }
                : null,
            null);
        SalesInvoiceResultDto result;
        try
        {
            result = await _sales.CreateInvoiceAsync(invoiceDto, ct);
        }
        catch
        {
            // The delivery was marked Saving above - undo that if the invoice fails so the delivery
            // goes straight back to draft.
            _db.ChangeTracker.Clear();
            // Clearing the tracker drops pending changes from the failed invoice, so only this
            // status reset is saved. The delivery is re-read because the earlier entity is no
            // longer tracked.
            var back = await _db.FuelDeliveries.FirstAsync(d => d.Id == deliveryId, ct);
            back.Status = FuelDeliveryStatus.Draft;
            back.ConfirmedByUserId = null;
            await _db.SaveChangesAsync(ct);
            throw;
        }
        _db.ChangeTracker.Clear();      // reload a fresh copy to finalize
        var delv = await _db.FuelDeliveries.FirstAsync(d => d.Id == deliveryId, ct);
        await FinalizeConfirmedAsync(delv, result.Id, userId, ct);
        // Read back through GetDeliveryAsync, like the invoiced early return, so both paths return
        // the same view.
        return await GetDeliveryAsync(deliveryId, ct);
    }
}
