/*
 * Builds sales report rows from sale and sale-line facts loaded through ReportContext: daily,
 * monthly and per-invoice totals, plus product, category and brand breakdowns. Every method awaits
 * one fact query and shapes rows with ReportContext.Row, while monthly and share reports pass
 * their facts to Grouped and ShareBy.
 */
namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class SalesReports
{
    /// <summary>
    /// Days ascend; gross is SubTotal plus Tax, the sixth column divides net by sale count, and
    /// Kept is capped at Net, so Kept 120 on Net 100 counts 100.
    /// </summary>
    public static async Task<IEnumerable<object[]>> DailySales(ReportContext ctx)
        => (await ctx.SaleFactsAsync()).GroupBy(s => s.Date.Date).OrderBy(g => g.Key).Select(g => ReportContext.Row(g.Key,
            g.Count(), g.Sum(s => s.SubTotal + s.Tax), g.Sum(s => s.Discount), g.Sum(s => s.Tax),
            g.Sum(s => s.Net), ReportContext.Div(g.Sum(s => s.Net), g.Count()),
            g.Sum(s => Math.Min(s.Kept, s.Net)), g.Sum(s => s.OnAccount)));

    public static async Task<IEnumerable<object[]>> MonthlySales(ReportContext ctx)
        => Grouped((await ctx.SaleFactsAsync()).OrderBy(s => s.Date), s => ReportContext.MonthKey(s.Date), k => k);

    public static async Task<IEnumerable<object[]>> InvoiceSummary(ReportContext ctx)
        => (await ctx.SaleFactsAsync()).Select(s => ReportContext.Row(s.InvoiceNo, s.Date, s.Customer, s.User,
            s.Mode.ToString(), s.SubTotal, s.Discount, s.Tax, s.Net, Math.Min(s.Kept, s.Net), s.OnAccount));
    public static async Task<IEnumerable<object[]>> ProductSales(ReportContext ctx)
    {
        var b = await ctx.SaleLineFactsAsync(false);
        // Revenue over all lines is the denominator for every product's Pct share.
        var total = b.Sum(l => l.Revenue);
        // Code, name and category come from each product's first line; rows sort by revenue,
        // highest first.
        return b.GroupBy(l => l.ProductId).Select(g => new
        {
            g.First().ProductCode, g.First().Product, g.First().Category,
            Qty = g.Sum(l => l.Qty), Sales = g.Sum(l => l.Revenue), Tax = g.Sum(l => l.LineTax),
        }).OrderByDescending(x => x.Sales)
          .Select(x => ReportContext.Row(x.ProductCode, x.Product, x.Category, x.Qty, x.Sales, x.Tax,
              ReportContext.Div(x.Sales, x.Qty), ReportContext.Pct(x.Sales, total)));
    }

    public static async Task<IEnumerable<object[]>> CategorySales(ReportContext ctx)
        => ShareBy(await ctx.SaleLineFactsAsync(false), l => l.Category);

    public static async Task<IEnumerable<object[]>> BrandSales(ReportContext ctx)
        => ShareBy(await ctx.SaleLineFactsAsync(false),
                   l => string.IsNullOrEmpty(l.Brand) ? "-" : l.Brand);
}
