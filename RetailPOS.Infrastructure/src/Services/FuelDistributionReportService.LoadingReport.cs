/*
 * Produces the fuel loading report, one line per product load on the trips that the filter
 * selects, newest first. The database query flattens each load with its trip, tanker, driver,
 * supplier, invoice and product details; the line amount and the ordering are then computed in
 * memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // A load is kept only when its trip is in the set from TripsIn(filter); a null ProductId
        // keeps every product. A trip without a driver gives an empty driver name.
        var rows = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId)
                && (filter.ProductId == null || l.ProductId == filter.ProductId))
            .Select(l => new
            {
                l.FuelTrip.LoadedAt,
                l.FuelTrip.TripNo,
                TankerName = l.FuelTrip.Tanker.Name,
                DriverName = l.FuelTrip.Driver != null ? l.FuelTrip.Driver.FullName : "",
                SupplierName = l.FuelTrip.Supplier.Name,
                InvoiceNo = l.FuelTrip.PurchaseInvoice.InvoiceNo,
                l.FuelTrip.SupplierInvoiceNo,
                l.FuelTrip.DepotOrderNo,
                ProductName = l.Product.Name,
                l.QuantityLiters,
                l.PurchaseRate,
                l.FuelTrip.Status,
            })
            .ToListAsync(ct);

        // Amount is liters times rate, rounded to two places with midpoint-to-even rounding, e.g.
        // 1000.5 × 2.345 = 2346.1725 gives 2346.17. Status is reported as its enum name.
        return rows
            .OrderByDescending(r => r.LoadedAt)
            .Select(r => new FuelLoadingReportLineDto(
                r.LoadedAt,
                r.TripNo,
                r.TankerName,
                r.DriverName,
                r.SupplierName,
                r.InvoiceNo,
                r.SupplierInvoiceNo,
                r.DepotOrderNo,
                r.ProductName,
                r.QuantityLiters,
                r.PurchaseRate,
                Math.Round(r.QuantityLiters * r.PurchaseRate, 2),
                r.Status.ToString()))
            .ToList();
    }
}
