using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    // ══════════════════════════════════════════════════════════════════════════
    //  TRIP PROFIT
    // ══════════════════════════════════════════════════════════════════════════
    public async Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitabilityAsync(
        FuelReportFilterDto filter, CancellationToken ct)
    {
        var trips = await TripsIn(filter)
            .Select(t => new
            {
                t.Id,
                t.TripNo,
                t.LoadedAt,
                TankerName = t.Tanker.Name,
                DriverName = t.Driver != null ? t.Driver.FullName : "",
                Status     = t.Status,
            })
            .ToListAsync(ct);

        // The ids feed the SQL IN filters below. If no trips match, the later queries return no
        // rows and the result is an empty list.
        var ids = trips.Select(t => t.Id).ToList();

        // Fuel bought up-trip, per trip.
        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => ids.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ct);

        // Deliveries, with the invoice totals for revenue + sales tax.
        var deliveries = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => ids.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Delivered)
            .Select(d => new
            {
                d.FuelTripId,
                d.QuantityLiters,
                d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m,
            })
            .ToListAsync(ct);

        // Cost of the fuel sold, per linked invoice.
        var cogs = await SoldCostByLineAsync(
            deliveries.Where(d => d.SalesInvoiceId.HasValue)
                      .Select(d => d.SalesInvoiceId!.Value).ToList(), ct);

        // Posted adjustments booked against the trip.
        var adjustments = await PostedQuantityAdjustmentsAsync(
            _db.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)), ct);

        // Sorting happens in memory after the trips are loaded, so the newest LoadedAt comes
        // first.
        return trips
            .OrderByDescending(t => t.LoadedAt)
            .Select(t =>
            {
                // Each trip rescans the full lists, so the work grows with trips times rows.
                var tSales = deliveries.Where(d => d.FuelTripId == t.Id).ToList();
                var tLoads = loads.Where(l => l.FuelTripId == t.Id).ToList();

                decimal fuelLoaded = tLoads.Sum(l => l.QuantityLiters);
                // Purchase value is summed per load, so mixed rates stay exact. For example, 1000
                // L at 2.5 plus 500 L at 3 gives 4000.
                decimal fuelVal    = tLoads.Sum(l => l.QuantityLiters * l.PurchaseRate);
                decimal fuelSold   = tSales.Sum(d => d.QuantityLiters);
                decimal revenue    = tSales.Sum(d => d.Net);
                decimal salesTax   = tSales.Sum(d => d.Tax);
                // A delivery with no linked invoice adds nothing to revenue, tax or cost. An
                // invoice missing from cogs also counts as 0.
                decimal costOfSold = tSales.Where(d => d.SalesInvoiceId.HasValue)
                                           .Sum(d => cogs.GetValueOrDefault(d.SalesInvoiceId!.Value));

                decimal lostAmount = 0m;
                decimal lostLiters = 0m;
                // A shortage adds its value and liters to the loss. An excess subtracts its value
                // and leaves lostLiters unchanged, so lostAmount can go negative. For example,
                // a shortage of 50 L at 2 gives +100, and an excess of 20 L at 2 gives −40, for a
                // net of 60. Fuel returned to the depot or moved to storage leaves at its cost:
                // neither loss nor gain.
                foreach (var (fuelTripId, _, _, kind, liters, cost) in adjustments)
                {
                    if (fuelTripId != t.Id || kind is FuelAdjustmentKind.ReturnToDepot or FuelAdjustmentKind.TransferToStorage) continue;
                    bool isLoss = kind == FuelAdjustmentKind.Shortage;
                    lostAmount += isLoss ? cost : -cost;
                    if (isLoss) lostLiters += liters;
                }

                // LoadedAt is cut to its date, dropping the time of day.
                var margin = revenue - salesTax - costOfSold - lostAmount;
                return new FuelTripProfitLineDto(
                    t.Id, t.TripNo, t.LoadedAt.Date, t.TankerName, t.DriverName, t.Status.ToString(),
                    fuelLoaded, fuelSold, lostLiters, fuelVal, revenue - salesTax,
                    costOfSold, lostAmount, margin, fuelSold > 0 ? Math.Round(margin / fuelSold, 4) : 0m);
            })
            .ToList();
    }
}
