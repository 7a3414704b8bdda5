/*
 * Builds sales report rows for customers, users, payment methods, hours, weekdays, warehouses,
 * products sold, per-invoice margins, profit breakdowns, loss lines and discounts. Each method
 * awaits invoice-level facts from ReportContext.SaleFactsAsync or line-level facts from
 * SaleLineFactsAsync, groups them with LINQ, and turns each group into an object array through
 * ReportContext.Row. Shares go through ReportContext.Pct and averages through ReportContext.Div.
 * The profit breakdowns hand their grouping and totals to ProfitBy, and the user and warehouse
 * reports hand theirs to Grouped. The returned sequences are lazy, so grouping runs only when the
 * caller enumerates them.
 */
using RetailPOS.Domain.Entities;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// تقارير المبيعات: الأساسي + المبيعات (يومي/شهري/سنوي) + مبيعات مفصّلة + بضاعة مباعة.
/// </summary>
internal static partial class SalesReports
{
    // ---------- العملاء / الموظفين / الدفع / الأوقات ----------
    public static async Task<IEnumerable<object[]>> CustomersAsync(ReportContext ctx)
    {
        // Rows are grouped by customer id, but the label comes from the group's first invoice.
        // Kept is capped at Net on each invoice before summing, so an invoice with Net 100 and
        // Kept 120 adds 100.
        var rows = (await ctx.SaleFactsAsync()).GroupBy(s => s.CustomerId)
            .Select(g => new { Customer = g.First().Customer, Count = g.Count(), Net = g.Sum(s => s.Net),
                Kept = g.Sum(s => Math.Min(s.Kept, s.Net)), OnAccount = g.Sum(s => s.OnAccount), Last = g.Max(s => s.Date) })
            .OrderByDescending(x => x.Net);
        // The average invoice value is Net divided by the invoice count.
        return rows.Select(x => ReportContext.Row(x.Customer, x.Count, x.Net, x.Kept, x.OnAccount,
            ReportContext.Div(x.Net, x.Count), x.Last));
    }

    public static async Task<IEnumerable<object[]>> UsersAsync(ReportContext ctx)
    {
        // The invoices are sorted by user before they are passed to Grouped.
        var invoices = (await ctx.SaleFactsAsync()).OrderBy(s => s.User);
        return Grouped(invoices, s => s.User, k => k);
    }

    public static async Task<IEnumerable<object[]>> PaymentMethodsAsync(ReportContext ctx)
    {
        var parts = await PaymentPartsAsync(ctx);   // تحليل الحفظ المركّب: كل جزء بوسيلتها
        // The sum of all payment parts is the denominator, so each method's share is measured by
        // amount, not by count.
        var total = parts.Sum(p => p.Amount);
        return parts.GroupBy(p => p.Mode).Select(g => new { Mode = g.Key, Count = g.Count(), Amount = g.Sum(p => p.Amount) })
            .OrderByDescending(x => x.Amount)
            .Select(x => ReportContext.Row(x.Mode, x.Count, x.Amount, ReportContext.Pct(x.Amount, total)));
    }

    public static async Task<IEnumerable<object[]>> SalesByHourAsync(ReportContext ctx)
    {
        var sales = await ctx.SaleFactsAsync();
        var total = sales.Sum(s => s.Net);
        var rows = sales.GroupBy(s => s.Date.Hour).OrderBy(g => g.Key);
        // Hour 9 gives the label "09:00 - 09:59". Hours with no sales produce no row.
        return rows.Select(g => ReportContext.Row($"{g.Key:00}:00 - {g.Key:00}:59", g.Count(), g.Sum(s => s.Net),
            ReportContext.Div(g.Sum(s => s.Net), g.Count()), ReportContext.Pct(g.Sum(s => s.Net), total)));
    }

    public static async Task<IEnumerable<object[]>> SalesByWeekdayAsync(ReportContext ctx)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Shifting the DayOfWeek value puts Monday first: Monday (1) maps to 0 and Sunday (0) maps
        // to 6.
        var rows = (await ctx.SaleFactsAsync()).GroupBy(s => s.Date.DayOfWeek).OrderBy(g => ((int)g.Key + 6) % 7);
        return rows.Select(g =>
        {
            // This counts the distinct dates on that weekday that had sales. With 3 Mondays and
            // 300 net, the average in the last column is 100 per trading day, not per invoice.
            var days = g.Select(s => s.Date.Date).Distinct().Count();
            // Day names come from the invariant culture, so they are always English.
            return ReportContext.Row(ci.DateTimeFormat.GetDayName(g.Key), days, g.Count(), g.Sum(s => s.Net),
                ReportContext.Div(g.Sum(s => s.Net), days));
        });
    }

    public static async Task<IEnumerable<object[]>> SalesByWarehouseAsync(ReportContext ctx)
    {
        return Grouped(await ctx.SaleFactsAsync(), s => s.Warehouse, k => k);
    }


    // ---------- المبيعات المفصّلة / بضاعة مباعة ----------
    public static async Task<IEnumerable<object[]>> ProductsSoldAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(false);
        var total = lines.Sum(l => l.Revenue);
        // The share uses revenue from every line as its denominator, including products cut off by
        // TopN, so the listed shares can add up to less than the whole.
        var rows = lines.GroupBy(l => l.ProductId)
            .Select(g => new { Product = g.First().Product, Qty = g.Sum(l => l.Qty), Sales = g.Sum(l => l.Revenue) })
            .OrderByDescending(x => x.Sales).Take(ctx.P.TopN);
        // The rank starts at 1 from the position after sorting by sales.
        return rows.Select((x, i) => ReportContext.Row(i + 1, x.Product, x.Qty, x.Sales, ReportContext.Pct(x.Sales, total)));
    }

    public static async Task<IEnumerable<object[]>> TopSellingAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(false);
        // This uses the same ranking as ProductsSoldAsync, but it adds the last sale date instead
        // of a rank or share.
        var rows = lines.GroupBy(l => l.ProductId)
            .Select(g => new { Product = g.First().Product, Qty = g.Sum(l => l.Qty), Sales = g.Sum(l => l.Revenue), Last = g.Max(l => l.Date) })
            .OrderByDescending(x => x.Sales).Take(ctx.P.TopN);
        return rows.Select(x => ReportContext.Row(x.Product, x.Qty, x.Sales, x.Last));
    }

    // ---------- مبيعات مفصّلة حسب الفاتورة: إيراد/تكلفة كل فاتورة ----------
    public static async Task<IEnumerable<object[]>> SalesByInvoiceAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        // Each invoice gives one row, with its number, date and customer taken from its first
        // line. Revenue 200 and cost 150 give profit 50 and margin Pct(50, 200).
        return lines.GroupBy(l => l.InvoiceId).Select(g =>
        {
            var revenue = g.Sum(l => l.Revenue);
            var cost = g.Sum(l => l.Cost);
            return ReportContext.Row(g.First().InvoiceNo, g.First().Date, g.First().Customer,
                revenue, cost, revenue - cost, ReportContext.Pct(revenue - cost, revenue));
        });
    }

    // ---------- ربح مبيعات حسب الصنف ----------
    public static async Task<IEnumerable<object[]>> ProfitByProductAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        // The selector builds the leading columns for each group, here product, category and total
        // quantity.
        return ProfitBy(lines, l => l.ProductId, g => new object[] { g.First().Product, g.First().Category, g.Sum(l => l.Qty) });
    }

    public static async Task<IEnumerable<object[]>> ProfitByCategoryAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        return ProfitBy(lines, l => l.Category, g => new object[] { g.Key });
    }

    public static async Task<IEnumerable<object[]>> ProfitByCustomerAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        // Lines from the same invoice share an InvoiceId, so counting distinct ids gives the
        // number of invoices, not lines.
        return ProfitBy(lines, l => l.CustomerId, g => new object[] { g.First().Customer, g.Select(l => l.InvoiceId).Distinct().Count() });
    }

    public static async Task<IEnumerable<object[]>> ProfitByUserAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        return ProfitBy(lines, l => l.UserId, g => new object[] { g.First().User, g.Select(l => l.InvoiceId).Distinct().Count() });
    }

    public static async Task<IEnumerable<object[]>> ProfitByDateAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        // Lines are sorted by date before ProfitBy groups them by calendar day, so GroupBy meets
        // the days in ascending order.
        return ProfitBy(lines.OrderBy(l => l.Date), l => l.Date.Date, g => new object[] { g.Key });
    }

    public static async Task<IEnumerable<object[]>> ProfitByMonthAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        return ProfitBy(lines.OrderBy(l => l.Date), l => ReportContext.MonthKey(l.Date), g => new object[] { g.Key });
    }

    /// <summary>إيراد أقل من التكلفة.</summary>
    public static async Task<IEnumerable<object[]>> LossSalesAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync(true);
        // Lines with zero cost are skipped. For a kept line, revenue 80 and cost 100 report a loss
        // of 20.
        return lines.Where(l => l.Cost > 0 && l.Revenue < l.Cost)
            .Select(l => ReportContext.Row(l.InvoiceNo, l.Date, l.User, l.Product, l.Qty, l.Revenue, l.Cost, l.Cost - l.Revenue));
    }

    /// <summary>الفواتير التي فيها خصم: خصم الأسطر وخصم الفاتورة ومجموعهما.</summary>
    public static async Task<IEnumerable<object[]>> IndirectDiscountsAsync(ReportContext ctx)
    {
        var facts = await ctx.SaleFactsAsync();
        // ToDictionary throws if two facts share an Id.
        var sales = facts.ToDictionary(s => s.Id);
        var lines = await ctx.SaleLineFactsAsync(false);
        // Line discounts are summed per invoice so they can be matched to the invoice-level
        // discount.
        var lineDiscounts = lines.GroupBy(l => l.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(l => l.LineDiscount));

        // Invoices with no lines get a line discount of 0 from GetValueOrDefault, rounded to 2
        // decimals. An invoice is listed only if its line discount or its invoice discount is
        // positive.
        return sales.Values.Select(s => (s, Line: Math.Round(lineDiscounts.GetValueOrDefault(s.Id), 2)))
            .Where(x => x.Line > 0 || x.s.Discount > 0)
            .Select(x => ReportContext.Row(x.s.InvoiceNo, x.s.Date, x.s.User, x.s.Customer,
                x.Line, x.s.Discount, x.Line + x.s.Discount, x.s.Net));
    }

}
