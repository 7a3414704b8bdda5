using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// The datasets a report-studio view can bind by name. Customer and supplier movements reuse the
/// ReportContext methods the quick reports themselves call.
/// </summary>
internal static partial class StudioSources
{
    /// <summary>Per-customer: current balance + opening/credit/debit/closing for the period +
    /// sales count/amount + the last purchase date and days since it.
    /// Movements reuse the quick-report/ledger logic.</summary>
#if LEGACY_DUPLICATE // another data model (InvoiceStatus, SupplierX, Vouchers, a CustomerRow/SupplierRow of other fields); StudioSources.Loaders loads the customer and supplier rows
    internal static async Task<List<CustomerRow>> CustomerRowsAsync(StudioLoadContext ctx)
    {
        var customers = await CustomersAsync(ctx);
        var moves     = await ctx.Facts.CustomerMovementsAsync(ctx.From, ctx.To);
        // Posted sales per customer — used for the Last Purchase date + Dormant days.
        var sales     = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == InvoiceStatus.Posted
                        && s.InvoiceDate < ctx.To)
            .Select(s => new { s.CustomerId, s.InvoiceDate, s.NetTotal })
            .ToListAsync(ctx.Ct);
        // A lookup returns an empty sequence for a customer with no posted sales, so ToRow can
        // index it without a key check.
        var salesByCustomer = sales.ToLookup(s => s.CustomerId);

        CustomerRow ToRow(CustomerX x)
        {
            // Customers with no movement in the period get the empty movement, so the row still
            // appears with zero figures.
            var m = moves.TryGetValue(x.Id, out var mv) ? mv : ReportContext.CustomerMovement.Empty;
            var normalSales = salesByCustomer[x.Id];
            // Sales count from the earliest invoice up to the period end, not just the period, so
            // a customer idle all period still shows a last purchase and days since.
            var lastPurchase = normalSales.Any() ? (DateTime?)normalSales.Max(s => s.InvoiceDate) : null;
            return new CustomerRow(
                x.Name, x.Phone, x.City, x.CivilId, x.CustomerGroup, x.PriceLevel,
                x.Balance, x.Balance.Money(),
                m.Opening, m.Credit, m.Debit, m.Closing,
                normalSales.Count(), normalSales.Sum(s => s.NetTotal).Money(),
                lastPurchase?.Date, lastPurchase.InDays(ctx.AsOf), null);
        }

        // Rows are built for every loaded customer, including ones with no sales or movements,
        // then ordered by name.
        return customers.Values.Select(ToRow).OrderBy(r => r.C.Name).ToList();
    }
#endif

    /// <summary>Customer money received in the date range, oldest first.</summary>
    internal static async Task<List<PaymentRow>> CustomerPaymentsAsync(StudioLoadContext ctx)
    {
        // The range is half-open: a payment stamped exactly at To belongs to the next period.
        var rows = await ctx.Db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To)
            .Select(p => new PaymentRow(p.ReceiptNo, p.PaymentDate, p.Customer!.Name, p.Customer.Phone, p.PaymentMode.ToString(),
                                        p.Reference, p.SlipNo, p.Amount))
            .ToListAsync(ctx.Ct);
        // Sorted in memory after the query, so ties on the same date keep database order.
        return rows.OrderBy(p => p.Date).ToList();
    }

    /// <summary>Per-supplier: amount outstanding + opening/purchase/debit/closing for the period +
    /// purchase count/amount. Movements reuse the quick-report logic.</summary>
#if LEGACY_DUPLICATE // another data model (InvoiceStatus, SupplierX, Vouchers, a CustomerRow/SupplierRow of other fields); StudioSources.Loaders loads the customer and supplier rows
    internal static async Task<List<SupplierRow>> SuppliersAsync(StudioLoadContext ctx)
    {
        // Only active suppliers get rows; movements for inactive ones are loaded but never read.
        var suppliers = await ctx.Db.Suppliers.AsNoTracking().Where(s => s.IsActive).ToDictionaryAsync(s => s.Id, ctx.Ct);
        var balances  = await ctx.Vouchers.SupplierBalancesAsync(suppliers.Keys);
        var moves     = await ctx.Facts.SupplierMovementsAsync(ctx.From, ctx.To);

        // Normal purchases only in range — the source of the genuine Last Purchase date.
        var purchases = await ctx.Db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.Status == InvoiceStatus.Posted
                        && p.InvoiceType != PurchaseInvoiceType.PurchaseReturn
                        && p.InvoiceDate >= ctx.From && p.InvoiceDate < ctx.To)
            .Select(p => new { p.SupplierId, p.InvoiceDate, p.NetTotal })
            .ToListAsync(ctx.Ct);
        var byDate = purchases.GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Last = g.Max(p => p.InvoiceDate), Cnt = g.Count(), Amt = g.Sum(p => p.NetTotal) })
            .ToLookup(g => g.SupplierId);

        SupplierRow ToRow(SupplierX x)
        {
            var m = moves.TryGetValue(x.Id, out var mv) ? mv : ReportContext.SupplierMovement.Empty;
            // A supplier with no entry in the voucher balances is treated as owing nothing.
            var bal = balances.TryGetValue(x.Id, out var b) ? b : 0m;
            // GroupBy yields one aggregate per supplier, so the lookup holds at most one entry;
            // null means no posted non-return purchase in the period.
            var agg = byDate[x.Id].FirstOrDefault();
            var lastPurchase = agg == null ? (DateTime?)null : agg.Last;
            return new SupplierRow(x.Name, x.Phone, x.City, x.CivilId, bal, bal.Money(),
                                   m.Opening, m.Purchase, m.Debit, m.Closing,
                                   agg?.Cnt ?? 0, (agg?.Amt ?? 0m).Money(),
                                   lastPurchase?.Date, lastPurchase.InDays(ctx.AsOf), null);
        }

        return suppliers.Values.Select(ToRow)
            .OrderBy(r => r.S.Name).ToList();
    }
#endif
}
