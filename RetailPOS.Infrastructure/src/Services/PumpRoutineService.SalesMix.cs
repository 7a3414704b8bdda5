using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Smart Pump Routine Service.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    // ── Sales Mix ──────────────────────────────────────────────
    public async Task<IReadOnlyList<SalesMixDto>> GetSalesMixAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Exclusive upper bound at the next midnight, so the whole of the last day is counted.
        var end = to.Date.AddDays(1);
        var fuel = await FuelIdsAsync(ct);

        // Fetch the payment breakdown of every invoice that contains a fuel line.
        var fuelInvoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status != SalesInvoiceStatus.Voided
                     && i.InvoiceDate >= from.Date && i.InvoiceDate < end
                     && i.Lines.Any(l => fuel.Contains(l.ProductId)))
            .Select(i => new
            {
                i.PaymentMode,
                i.NetTotal,
                i.AmountPaid,
                i.ChangeGiven,
                Parts = i.Payments.Select(p => new { p.Mode, p.Amount }).ToList()
            })
            .ToListAsync(ct);

        // Cash / Card / Credit totals across ALL fuel invoices in the range.
        var by = new Dictionary<string, decimal>();

        foreach (var inv in fuelInvoices)
        {
            // A mixed sale with no payment parts is handled by the single-mode branch below.
            if (inv.PaymentMode == PaymentMode.Split && inv.Parts.Count > 0)
            {
                // Split of a multi-mode sale: cash parts hit the drawer (net of
                // change), other parts are taken as paid, and the unpaid
                // remainder is on credit.
                foreach (var part in inv.Parts)
                    Add(by, part.Mode.ToString(), part.Mode == PaymentMode.Cash ? part.Amount - inv.ChangeGiven : part.Amount);

                // Per mixed invoice the buckets add up to NetTotal. For example, NetTotal 100,
                // cash part 65, card 30 and change 5 give Cash 60, Card 30 and Credit 100 - 95 + 5
                // = 10.
                var paidSum = inv.Parts.Sum(p => p.Amount);
                Add(by, "Credit", inv.NetTotal - paidSum + inv.ChangeGiven);
                continue;
            }

            if (inv.PaymentMode == PaymentMode.Credit)
            {
                Add(by, "Credit", inv.NetTotal);
                continue;
            }

            // Single mode: cash/card receive money (capped at the sale total),
            // the unpaid remainder is on credit.
            Add(by, inv.PaymentMode.ToString(), Math.Min(inv.NetTotal, inv.AmountPaid - inv.ChangeGiven));
            Add(by, "Credit", inv.NetTotal - (inv.AmountPaid - inv.ChangeGiven));
        }

        // Shares are taken against the sum of all buckets, including any negative ones.
        var total = by.Values.Sum();

        // Drops buckets that would round to 0.00. A share is 0 when the total is not positive,
        // which avoids dividing by zero.
        return by
            .Where(b => Math.Abs(b.Value) > 0.005m)
            .OrderByDescending(b => b.Value)
            .Select(b => new SalesMixDto(b.Key, Math.Round(b.Value, 2),
                total > 0 ? Math.Round(b.Value / total * 100m, 1) : 0m))
            .ToList();
    }

    // ── Shop-Product Analysis ────────────────────────────────────
#if LEGACY_DUPLICATE // other version (StockBalances, 8-field ShopProductDto); PumpRoutineService.ShopProductsAndStaff.cs is built
    public async Task<IReadOnlyList<ShopProductDto>> GetShopProductsAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        var end = to.Date.AddDays(1);
        var fuel = await FuelIdsAsync(ct);

        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l =>
                l.Invoice != null
                && l.Invoice.Status != SalesInvoiceStatus.Voided
                && l.Invoice.InvoiceDate >= from.Date && l.Invoice.InvoiceDate < end
                && !fuel.Contains(l.ProductId))
            .Select(l => new { l.ProductId, l.ProductName, l.UomShortSnapshot, l.Quantity, l.LineTotal, l.AverageCost })
            .ToListAsync(ct);

        var soh = await _db.StockBalances.AsNoTracking()
            .GroupBy(b => b.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(b => b.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);

        // Name and unit are snapshots, so one product sold under different snapshots gives
        // separate rows.
        return lines
            .GroupBy(l => new { l.ProductId, l.ProductName, l.UomShortSnapshot })
            .Select(g =>
            {
                var totalNet = g.Sum(x => x.LineTotal);
                // Cost uses the average cost stored on each line, not the current cost.
                var totalCost = g.Sum(x => x.Quantity * x.AverageCost);
                var profit = totalNet - totalCost;
                // Products with no stock balance rows report zero on hand.
                var sohQty = soh.GetValueOrDefault(g.Key.ProductId);
                // GP% is 0 when net sales are zero, which avoids dividing by zero.
                var gpPct = totalNet != 0m ? profit / totalNet * 100m : 0m;

                return new ShopProductDto(
                    g.Key.ProductId, g.Key.ProductName, g.Key.UomShortSnapshot,
                    Math.Round(totalNet, 2), Math.Round(profit, 2),
                    0m, Math.Round(gpPct, 1), Math.Round(sohQty, 3));
            })
            .OrderByDescending(d => d.NetProfit)
            .ToList();
    }
#endif

    // ── Salary Report ───────────────────────────────────────────
    // Commission is earned from the fuel sold through pumps (Product.PumpId)
    // within the payroll period. Shop / inventory sales are NOT counted.
#if LEGACY_DUPLICATE // other version (date range, User.CommissionRate); PumpRoutineService.SalarySheet.cs builds the salary sheet
    public async Task<IReadOnlyList<SalaryLineDto>> GetSalaryReportAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        // Bounds are converted to UTC to compare with InvoiceDate. A DateTime with Unspecified
        // kind is treated as local time here.
        var startUtc = from.Date.ToUniversalTime();
        var endUtc = to.AddDays(1).Date.ToUniversalTime();

        // Only active users with a positive commission rate get a row.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.CommissionRate > 0)
            .Select(u => new { u.Id, u.Username, u.DisplayName, Commission = u.CommissionRate })
            .ToListAsync(ct);

        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status != SalesInvoiceStatus.Voided
                     && i.InvoiceDate >= startUtc && i.InvoiceDate < endUtc
                     && i.Lines.Any(l => l.Product != null && l.Product.PumpId != null))
            .Select(i => new
            {
                CashierId = i.CashierId,
                NetTotal = i.NetTotal,
                InvoiceDateUtc = i.InvoiceDate,
                Lines = i.Lines
                    .Where(l => l.Product != null && l.Product.PumpId != null)
                    .Select(l => new { l.Quantity, l.LineTotal, PumpId = l.Product!.PumpId!.Value })
                    .ToList()
            })
            .ToListAsync(ct);

        var result = new List<SalaryLineDto>();
        foreach (var u in users)
        {
            // A user with no matching invoices still gets a row with zero amounts.
            var sales = invoices.Where(i => i.CashierId == u.Id);

            var totalFuelAmount = sales.SelectMany(s => s.Lines)
                .Sum(l => l.LineTotal);
            var commission = totalFuelAmount * u.Commission;
            result.Add(new SalaryLineDto(u.Id, u.Username, u.DisplayName, u.Commission, 0, 0, totalFuelAmount, commission, commission));
        }
        return result.OrderByDescending(r => r.Commission).ToList();
    }
#endif

    private static void Add(Dictionary<string, decimal> d, string key, decimal amt)
    {
        // A missing key starts from zero.
        d[key] = d.GetValueOrDefault(key) + amt;
    }
}
