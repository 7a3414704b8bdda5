/*
 * Builds report rows for fuel-station reports: credit fuel sales per vehicle, nozzle test results,
 * and a per-product price history with the change from the prior price. Each method reads the
 * database without tracking through the shared ReportContext, loads the selected fields into
 * memory, then groups, orders and shapes them into object arrays with ReportContext.Row. The first
 * two methods keep only records inside the context's From–To range.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Reports that only apply to particular business types.</summary>
internal static partial class BusinessTypeReports
{
    /// <summary>Liters of commercial (account-customer) fuel sales per customer and vehicle.</summary>
    public static async Task<IEnumerable<object[]>> CreditByVehicleRowsAsync(ReportContext ctx)
    {
        // From is inclusive and To exclusive, so consecutive periods do not double-count a slip.
        var query = ctx.Db.NozzleCreditSales.AsNoTracking()
            .Where(c => c.SlipDate >= ctx.From && c.SlipDate < ctx.To);
        // A null CustomerId leaves every customer in the report.
        if (ctx.P.CustomerId is int cid)
            query = query.Where(c => c.CreditVehicle.CustomerId == cid);
        var credit = await query
            .Select(c => new
            {
                c.CreditVehicleId,
                Customer = c.CreditVehicle.Customer.Name,
                c.CreditVehicle.PlateNumber,
                c.LitersSold,
                c.Amount
            })
            .ToListAsync(ctx.Ct);
        // One row per vehicle, with customer, plate, slip count, liters and amount; name and plate
        // come from the first slip, since every slip in a group shares that vehicle.
        return credit.GroupBy(c => c.CreditVehicleId)
            .Select(g => ReportContext.Row(g.First().Customer, g.First().PlateNumber,
                g.Count(), g.Sum(c => c.LitersSold), g.Sum(c => c.Amount)))
            .OrderBy(r => (string)r[0]).ThenBy(r => (string)r[1]);
    }

    /// <summary>Pump testing-container checks with their variance and pass/fail result.</summary>
    public static async Task<IEnumerable<object[]>> NozzleTestRowsAsync(ReportContext ctx)
    {
        var tests = await ctx.Db.NozzleTests.AsNoTracking()
            .Where(t => t.TestDate >= ctx.From && t.TestDate < ctx.To)
            .Select(t => new
            {
                t.TestDate, Pump = t.Nozzle.Pump.Name, t.Nozzle.NozzleNumber, t.TesterName,
                t.TestContainerVolume, t.DispensedVolume, t.VarianceLiters, t.VariancePct, t.Passed
            })
            .ToListAsync(ctx.Ct);
        // The Passed flag is turned into display text.
        return tests.OrderBy(t => t.TestDate).Select(t => ReportContext.Row(t.TestDate, t.Pump, t.NozzleNumber,
            t.TesterName, t.TestContainerVolume, t.DispensedVolume, t.VarianceLiters, t.VariancePct,
            t.Passed ? "Passed" : "Failed"));
    }

    /// <summary>Fuel price schedule: every price per product with the change vs the previous price.</summary>
    public static async Task<IEnumerable<object[]>> PriceHistoryRowsAsync(ReportContext ctx)
    {
        // No date filter here, so each product's first-ever price is known.
        var prices = await ctx.Db.FuelPrices.AsNoTracking()
            .Select(p => new { p.ProductId, Product = p.Product.Name, p.EffectiveFrom, p.PricePerLiter })
            .ToListAsync(ctx.Ct);
        var rows = new List<object[]>();
        foreach (var group in prices.GroupBy(p => p.ProductId))
        {
            // Reset for each product so its earliest price shows a change of 0.
            decimal? previous = null;
            foreach (var p in group.OrderBy(p => p.EffectiveFrom))
            {
                // Example: 1.50 then 1.62 yields changes 0 and 0.12.
                rows.Add(ReportContext.Row(p.EffectiveFrom, p.Product, p.PricePerLiter,
                    previous == null ? 0m : p.PricePerLiter - previous.Value));
                previous = p.PricePerLiter;
            }
        }
        // Merges all products into one list, newest first.
        return rows.OrderByDescending(r => (DateTime)r[0]);
    }
}
