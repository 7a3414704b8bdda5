/*
 * Turns a caller-built query of fuel deliveries into a list of FuelDeliveryDto. One database round
 * trip reads flat rows that join in the trip, tanker, driver, product, customer, sales invoice and
 * the trip's purchase invoice. Sorting and DTO construction then happen in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Static and filter-free: the caller narrows the query first, and this method only shapes and
    /// orders whatever it passes in.
    /// </summary>
    private static async Task<IReadOnlyList<FuelDeliveryDto>> ProjectDeliveriesAsync(
        IQueryable<FuelDelivery> query,
        CancellationToken ct)
    {
        // The anonymous projection fetches just these columns without tracking. A missing driver
        // becomes an empty name, and a missing sales invoice becomes a null number with zero
        // totals, so the DTO never dereferences a null navigation.
        var rows = await query
            .AsNoTracking()
            .Select(d => new
            {
                d.Id,
                d.DeliveryNo,
                d.DeliveredAt,
                d.Status,
                d.FuelTripId,
                TripNo = d.FuelTrip.TripNo,
                TankerName = d.FuelTrip.Tanker.Name,
                DriverName = d.FuelTrip.Driver != null ? d.FuelTrip.Driver.FullName : "",
                d.ProductId,
                ProductName = d.Product.Name,
                d.CustomerId,
                CustomerName = d.Customer.Name,
                d.CustomerPoNo,
                d.QuantityLiters,
                d.MeterQuantityLiters,
                d.Rate,
                d.DiscountAmount,
                d.PaymentMode,
                d.AmountReceived,
                d.SalesInvoiceId,
                InvoiceNo = d.SalesInvoice != null ? d.SalesInvoice.InvoiceNo : null,
                InvoiceTotal = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0,
                InvoicePaid = d.SalesInvoice != null ? d.SalesInvoice.AmountPaid : 0,
                d.ReceivedByName,
                d.Notes,
                d.ReversalReason,
                PurchaseInvoiceNo = d.FuelTrip.PurchaseInvoice.InvoiceNo
            })
            .ToListAsync(ct);

        // Rows are ordered newest first after loading. Deliveries sharing the same DeliveredAt
        // fall back to Id descending, giving a repeatable order. Status becomes its enum name text
        // here.
        return rows
            .OrderByDescending(r => r.DeliveredAt)
            .ThenByDescending(r => r.Id)
            .Select(r => new FuelDeliveryDto(
            r.Id,
            r.DeliveryNo,
            r.DeliveredAt,
            r.Status.ToString(),
            r.FuelTripId,
            r.TripNo,
            r.TankerName,
            r.DriverName,
            r.ProductId,
            r.ProductName,
            r.CustomerId,
            r.CustomerName,
            r.CustomerPoNo,
            r.QuantityLiters,
            r.MeterQuantityLiters,
            r.Rate,
            r.DiscountAmount,
            r.PaymentMode,
            r.AmountReceived,
            r.SalesInvoiceId,
            r.InvoiceNo,
            r.InvoiceTotal,
            r.InvoicePaid,
            r.ReceivedByName,
            r.Notes,
            r.ReversalReason,
            r.PurchaseInvoiceNo)).ToList();
    }
}
