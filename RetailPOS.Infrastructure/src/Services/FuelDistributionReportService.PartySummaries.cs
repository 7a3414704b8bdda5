/*
 * Builds per-party fuel report lines by loading flat rows from the database, then grouping and
 * summing them in memory. The customer summary starts from the deliveries returned by
 * ConfirmedDeliveriesIn. The supplier summary starts from trip loads whose trip is among those
 * returned by TripsIn. SoldCostByLineAsync separately turns sales-invoice ledger entries into a
 * stock-cost total per invoice id.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Fuel-side half of the report hub.
/// </summary>
public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    /// <summary>
    /// For each sales invoice, the stock value it consumed — Qty × the unit cost
    /// recorded on the ledger entry.
    /// </summary>
    private async Task<Dictionary<int, decimal>> SoldCostByLineAsync(
        IReadOnlyCollection<int> invoiceIds, CancellationToken ct)
    {
        var rows = await _db.StockLedgerEntries.AsNoTracking()
            .Where(s => s.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.SaleInvoice
                     && invoiceIds.Contains(s.ReferenceId))
            .Select(s => new { s.ReferenceId, s.QuantityChangeBaseUnit, s.UnitCostAtTransaction })
            .ToListAsync(ct);

        // The quantity is negated before multiplying, so an entry of -5 units at 2.00 adds 10 to
        // its invoice's total. Invoices with no matching ledger entry get no key in the
        // dictionary.
        return rows
            .GroupBy(r => r.ReferenceId)
            .ToDictionary(g => g.Key, g => g.Sum(r => -r.QuantityChangeBaseUnit * r.UnitCostAtTransaction));
    }

    /// <summary>Liters delivered and invoiced net total per party × product.</summary>
    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // A delivery with no linked invoice contributes its liters but a net amount of zero.
        var rows = await ConfirmedDeliveriesIn(filter)
            .Select(d => new
            {
                d.CustomerId, CustomerName = d.Customer.Name, ProductName = d.Product.Name,
                d.QuantityLiters,
                Net = d.SalesInvoice == null ? 0m : d.SalesInvoice.NetTotal
            })
            .ToListAsync(ct);

        // Both the id and the names form the group key. Count is the number of deliveries in the
        // group.
        return rows.GroupBy(r => new { r.CustomerId, r.CustomerName, r.ProductName })
            .Select(g => new FuelPartySummaryLineDto(g.Key.CustomerId, g.Key.CustomerName, g.Key.ProductName,
                g.Sum(r => r.QuantityLiters), g.Sum(r => r.Net), g.Count()))
            .OrderBy(r => r.Name).ThenBy(r => r.ProductName).ToList();
    }

    /// <summary>Litres loaded and their purchase value per depot × product, one document per trip.</summary>
    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // A null ProductId leaves loads of every product in the result. Amount is liters ×
        // purchase rate, so 1000 L at 1.5 gives 1500.
        var rows = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId)
                        && (filter.ProductId == null || l.ProductId == filter.ProductId))
            .Select(l => new
            {
                l.FuelTrip!.SupplierId, SupplierName = l.FuelTrip.Supplier!.Name, ProductName = l.Product!.Name,
                l.FuelTripId, l.QuantityLiters, Amount = l.QuantityLiters * l.PurchaseRate
            })
            .ToListAsync(ct);
        // Trips are counted distinctly, so a trip with two loads of the same product, for example
        // 3000 L and 2000 L, adds 5000 L but only 1 to the count.
        return rows.GroupBy(r => new { r.SupplierId, r.SupplierName, r.ProductName })
            .Select(g => new FuelPartySummaryLineDto(g.Key.SupplierId, g.Key.SupplierName, g.Key.ProductName,
                g.Sum(r => r.QuantityLiters), g.Sum(r => r.Amount), g.Select(r => r.FuelTripId).Distinct().Count()))
            .OrderBy(r => r.Name).ThenBy(r => r.ProductName).ToList();
    }
}
