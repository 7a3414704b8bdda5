using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    public static async Task<IEnumerable<object[]>> FuelReportAsync(ReportContext ctx)
    {
        // Cancelled trips are always excluded; closed trips must have been loaded inside the period
        // (From inclusive, To exclusive), while trips in any other status are included whatever
        // their load date.
        var trips = await ctx.Db.FuelTrips.AsNoTracking()
            .Where(t => t.Status != FuelTripStatus.Cancelled
                        && (t.Status != FuelTripStatus.Closed || (t.LoadedAt >= ctx.From && t.LoadedAt < ctx.To)))
            .Select(t => new
            {
                t.Id, t.TripNo, t.LoadedAt, t.Status, Tanker = t.Tanker.Name, t.Tanker.WarehouseId,
                Driver = t.Driver != null ? t.Driver.FullName : null,
            })
            .ToListAsync(ctx.Ct);
        var ids = trips.Select(t => t.Id).ToList();

        // Loads of the selected trips.
        var loads = await ctx.Db.FuelTripLoads.AsNoTracking()
            .Where(l => ids.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.ProductId, Product = l.Product.Name, l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ctx.Ct);

        // Delivered (confirmed) deliveries, with the totals of their invoices.
        var deliveries = await ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => ids.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Delivered)
            .Select(d => new
            {
                d.FuelTripId, d.ProductId, d.QuantityLiters, d.Status, d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m,
            })
            .ToListAsync(ctx.Ct);

        // Posted adjustments.
        var adj = await ctx.Db.FuelTripAdjustments.AsNoTracking()
            .Where(a => ids.Contains(a.FuelTripId) && a.Status == FuelAdjustmentStatus.Posted)
            .Select(a => new { a.FuelTripId, a.ProductId, a.Kind, a.QuantityLiters, a.JournalEntryId })
            .ToListAsync(ctx.Ct);

        // Stock-adjustment amounts, debits summed per journal entry.
        var journalIds = adj.Where(a => a.JournalEntryId.HasValue).Select(a => a.JournalEntryId!.Value).ToList();
        // Entries with no lines are absent from the dictionary and count as 0 below.
        var journalAmounts = (await ctx.Db.JournalEntryLines.AsNoTracking()
                .Where(l => journalIds.Contains(l.JournalEntryId))
                .Select(l => new { l.JournalEntryId, l.DebitAmount }).ToListAsync(ctx.Ct))
            .GroupBy(l => l.JournalEntryId).ToDictionary(g => g.Key, g => g.Sum(l => l.DebitAmount));

        // Only invoices of deliveries still in Delivered status are costed, matching the rows that
        // feed the sale value.
        var invoiceIds = deliveries.Where(d => d.Status == FuelDeliveryStatus.Delivered && d.SalesInvoiceId != null)
            .Select(d => d.SalesInvoiceId!.Value).ToList();
        var cost = await ctx.SaleCostByInvoiceProductAsync(invoiceIds);

        // ── One row per (trip, product load) ─────────────────────────────────────────
        var rows = new List<object[]>();
        foreach (var trip in trips.OrderBy(t => t.LoadedAt).ThenBy(t => t.TripNo))
        {
            // Closed trips carry no on-hand figure.
            var closed = trip.Status == FuelTripStatus.Closed;

            // Several loads of one product on the same trip are merged into a single row.
            foreach (var g in loads.Where(l => l.FuelTripId == trip.Id).GroupBy(l => (l.ProductId, l.Product)))
            {
                // The product filter is applied after grouping, so an unfiltered report has one
                // row for every product loaded on each trip.
                if (ctx.P.ProductId is { } pid && g.Key.ProductId != pid) continue;
                var loaded = g.Sum(l => l.QuantityLiters);
                var del = deliveries.Where(d => d.FuelTripId == trip.Id && d.ProductId == g.Key.ProductId).ToList();
                var delivered = del.Sum(d => d.QuantityLiters);
                var av = adj.Where(a => a.FuelTripId == trip.Id && a.ProductId == g.Key.ProductId).ToList();
                decimal Adj(FuelAdjustmentKind kind) => av.Where(a => a.Kind == kind).Sum(a => a.QuantityLiters);
                var shortage = Adj(FuelAdjustmentKind.Shortage);
                var excess = Adj(FuelAdjustmentKind.Excess);
                // The Returned and Transferred columns: litres returned to the depot and moved to storage.
                var storIn = Adj(FuelAdjustmentKind.ReturnToDepot);
                var storOut = Adj(FuelAdjustmentKind.TransferToStorage);
                // Example: 10,000 loaded, 9,500 delivered, 200 short, 100 transferred in, 0 out,
                // 50 excess gives a variance of 250 litres.
                var variance = loaded - delivered - shortage - storIn - storOut + excess;

                // On-hand from the stock ledger of the tanker's warehouse.
                decimal? onHand = closed ? null :(await ctx.Db.StockLedgerEntries.AsNoTracking()
                        .Where(e => e.WarehouseId == trip.WarehouseId && e.ProductId == g.Key.ProductId)
                        .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit))
                    ?? 0m;

                // "Purchase" = loads × the per-trip purchase rate.
                var purchaseValue = Math.Round(g.Sum(l => l.QuantityLiters * l.PurchaseRate), 2);
                var posted = del.Where(d => d.Status == FuelDeliveryStatus.Delivered).ToList();
                // "Sale" = invoice net less tax of the delivered lines.
                var saleValue = posted.Sum(d => d.Net - d.Tax);
                // Cost is looked up by (invoice, product); a pair with no entry adds 0.
                var costValue = Math.Round(posted.Where(d => d.SalesInvoiceId.HasValue)
                    .Sum(d => cost.GetValueOrDefault((d.SalesInvoiceId!.Value, g.Key.ProductId))), 2);
                // Sums the debit side of each linked journal entry; a shortage adds that amount to
                // the adjustment column and an excess subtracts it.
                var stockAdjustment = av.Where(a => a.Kind is FuelAdjustmentKind.Excess or FuelAdjustmentKind.Shortage
                                                    && a.JournalEntryId.HasValue)
                    .Sum(a => (a.Kind == FuelAdjustmentKind.Excess ? -1m : 1m) * journalAmounts.GetValueOrDefault(a.JournalEntryId!.Value));

                // Row layout must match the report's column order; the second on-hand figure is
                // on-hand less variance, and stays null for closed trips.
                rows.Add(ReportContext.Row(
                    trip.TripNo, trip.LoadedAt, trip.Tanker, trip.Driver, g.Key.Product, loaded, delivered,
                    shortage, excess, storIn, storOut, variance, onHand, onHand - variance,
                    purchaseValue, saleValue, costValue, stockAdjustment, Math.Round(saleValue - costValue - stockAdjustment, 2),
                    trip.Status.ToString()));
            }
        }
        return rows;
    }
}
