using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using static RetailPOS.Infrastructure.Services.Reports.ReportContext;
using static RetailPOS.Infrastructure.Services.Reports.C;
using static RetailPOS.Infrastructure.Services.Reports.R;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Sales analytics reports.</summary>
internal static partial class SalesReports
{
    /// <summary>
    /// Every report in this class is listed under this group name.
    /// </summary>
    private const string G = "Sales";
    private const PermissionModule View = PermissionModule.SalesReportView;
    private const PermissionModule Profit = PermissionModule.ProfitReportView;
    // The filters the sale and sale-line loaders (Sales(), SaleLineFactsAsync) apply.
    private static readonly ReportFilterKind[] Filters =
        [ReportFilterKind.DateRange, ReportFilterKind.Warehouse, ReportFilterKind.Customer, ReportFilterKind.User,
         ReportFilterKind.PaymentMode, ReportFilterKind.Product, ReportFilterKind.Category, ReportFilterKind.Brand];

    /// <summary>
    /// This order must match the row built by Grouped, one column per value after the label.
    /// </summary>
    private static readonly ReportColumnDto[] SummaryCols =
    [
        Int("Invoices", true), Money("Gross", true), Money("Discount", true), Money("Tax", true), Money("Net", true), Money("AvgInvoice", false)
    ];

    /// <summary>
    /// One row per return, product, quantity and buying cost. Amount is the summed refund and
    /// Reason is a single label.
    /// </summary>
    private sealed record ReturnLineFact(int ReturnId, int ProductId, string Product, decimal Qty, decimal Amount, string Reason);

    /// <summary>A label and the money summed under it (the cash-out reasons).</summary>
    private sealed record NamedTotalFact(string Name, decimal Amount);

    /// <summary>
    /// Each group row follows SummaryCols: label, invoice count, gross (SubTotal + Tax), discount,
    /// tax, net, then net per invoice. For example, 4 invoices with a total net of 1000 give an
    /// average of 250.
    /// </summary>
    private static IEnumerable<object[]> Grouped<TKey>(
        IEnumerable<SaleFact> sales, Func<SaleFact, TKey> key, Func<TKey, object> label)
        => sales.GroupBy(key).Select(g => Row(
            label(g.Key), g.Count(),
            g.Sum(s => s.SubTotal + s.Tax), g.Sum(s => s.Discount),
            g.Sum(s => s.Tax), g.Sum(s => s.Net),
            Div(g.Sum(s => s.Net), g.Count())));

    public static IEnumerable<ReportDefinition> All()
    {
        // Sales by category. Gross is ex-VAT (net of line tax) so it reconciles
        // with the VAT report. Allocates the INVOICE discount across lines
        // pro-rata, since products only carry a line discount.
        // Sales by Category: Revenue and profit by item category.
        yield return Def("sales-by-category", G, View).F(Filters)
            .Cols(Text("Category"), Int("Products"), Qty("Qty"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // The sale lines carry their category name ("-" for a product without one).
                var lines = (await ctx.SaleLineFactsAsync()).Select(l => new
                {
                    Cat = l.Category,
                    l.Revenue,
                    l.Cost,
                    GrossProfit = l.Profit,
                    l.Qty,
                    l.ProductId,
                }).ToList();
                // Share is measured against revenue across every line, so the category shares add
                // up to the whole.
                decimal total = lines.Sum(l => l.Revenue);

                // Categories are ordered by revenue, largest first. Products counts distinct
                // product ids, not lines.
                return lines.GroupBy(l => l.Cat).OrderByDescending(g => g.Sum(l => l.Revenue))
                    .Select(g => Row(
                        g.Key,
                        g.Select(l => l.ProductId).Distinct().Count(),
                        g.Sum(l => l.Qty),
                        g.Sum(l => l.Revenue),
                        Pct(g.Sum(l => l.Revenue), total),
                        g.Sum(l => l.Cost),
                        g.Sum(l => l.GrossProfit),
                        Pct(g.Sum(l => l.GrossProfit), g.Sum(l => l.Revenue))));
            });

        // Profit — take-home per customer, supplier, product, category and brand.
        // Like-for-like: market and commission margins are measured against an
        // account's OWN take-home, not against the categories it happens to buy.
        // Profit by Customer: Sales, cost and gross profit by customer.
        yield return Def("profit-by-customer", G, Profit).F(Filters)
            .Cols(Text("Customer"), Int("Invoices"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"),
                Code("Visits")) // the customer whose visits this account paid for
            .Rows(async ctx =>
            {
                var invoices = await ctx.SaleFactsAsync();
                var visits = invoices.GroupBy(s => s.CustomerId)
                                     .ToDictionary(g => g.Key, g => g.Count());
                var lines = await ctx.SaleLineFactsAsync();
                decimal total = lines.Sum(l => l.Revenue);

                // Sales and cost come from allocated lines, but the invoice count comes from the
                // separate date-filtered query above. A customer whose lines have no counted
                // invoice shows 0 invoices rather than being dropped.
                return lines
                    .GroupBy(l => new { l.CustomerId, Name = l.Customer })
                    .Select(g => new { g.Key.Name, Id = g.Key.CustomerId, Lines = g.ToList() })
                    .Select(g => new
                    {
                        g.Name, g.Id,
                        Invoices = visits.GetValueOrDefault(g.Id),
                        Sales = g.Lines.Sum(l => l.Revenue),
                        Cost = g.Lines.Sum(l => l.Cost),
                    })
                    .OrderByDescending(x => x.Sales)
                    .Select(x => Row(x.Name, x.Invoices, x.Sales, Pct(x.Sales, total), x.Cost, x.Sales - x.Cost, Pct(x.Sales - x.Cost, x.Sales), x.Id));
            });
#if OTHER_DATA_MODEL // sales and products carry no supplier on this model (Sale.SupplierId, Sale.Supplier)
        yield return new ReportDefinition
        {
            Key = "profit-by-supplier", Group = G, Feature = F(Profit), Title = "Profit by Supplier",
            Description = "Sales, cost and gross profit by supplier.",
            Columns =
            [
                Text("Supplier"), Int("Invoices"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"),
            ],
            RowsAsync = async (ctx, p) =>
            {
                var invoices = await ctx.Database.Sales
                    .Where(s => ctx.Completed(s.Status) && s.SupplierId != null && (p.FromDate == null || s.Date >= p.FromDate) && (p.ToDate == null || s.Date <= p.ToDate))
                    .Select(s => new { s.SupplierId }).ToListAsync();
                // Invoice counts per supplier, built the same way as the customer visits. A
                // supplier with no counted invoice gets 0.
                var counts = invoices.GroupBy(s => s.SupplierId!.Value).ToDictionary(g => g.Key, g => g.Count());
                // As with customers, the share is taken against all lines, not only lines with a
                // supplier.
                decimal total = ctx.AllocatedLines.Sum(l => l.Revenue);

                return ctx.AllocatedLines.Where(l => l.Sale?.SupplierId != null)
                    .GroupBy(l => new { l.Sale!.SupplierId, l.Sale.Supplier!.Name })
                    .Select(g => new { g.Key.Name, Id = g.Key.SupplierId!.Value, Lines = g.ToList() })
                    .Select(g => new
                    {
                        g.Name,
                        Invoices = counts.GetValueOrDefault(g.Id),
                        Sales = g.Lines.Sum(l => l.Revenue),
                        Cost = g.Lines.Sum(l => l.Cost),
                    })
                    .OrderByDescending(x => x.Sales)
                    .Select(x => Row(x.Name, x.Invoices, x.Sales, Pct(x.Sales, total), x.Cost, x.Sales - x.Cost, Pct(x.Sales - x.Cost, x.Sales)));
            },
        };
#else
        // Profit by Supplier: Sales, cost and gross profit by the supplier each product was last bought from.
        yield return Def("profit-by-supplier", G, Profit).F(Filters)
            .Cols(Text("Supplier"), Int("Invoices"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                var lines = await ctx.SaleLineFactsAsync();
                var suppliers = await ProductSuppliersAsync(ctx);
                // As with customers, the share is taken against all lines, not only lines whose
                // product has a supplier; the invoice count is of the distinct sales per supplier.
                decimal total = lines.Sum(l => l.Revenue);
                return lines.Where(l => suppliers.ContainsKey(l.ProductId))
                    .GroupBy(l => suppliers[l.ProductId])
                    .Select(g => new { g.Key.Name, Invoices = g.Select(l => l.InvoiceId).Distinct().Count(), Sales = g.Sum(l => l.Revenue), Cost = g.Sum(l => l.Cost) })
                    .OrderByDescending(x => x.Sales)
                    .Select(x => Row(x.Name, x.Invoices, x.Sales, Pct(x.Sales, total), x.Cost, x.Sales - x.Cost, Pct(x.Sales - x.Cost, x.Sales)));
            });
#endif
        // Profit by Product: Sales, cost and gross profit by product.
        yield return Def("profit-by-product", G, Profit).F(Filters)
            .Cols(Text("Product"), Code("Code"), Text("Category"), Qty("Qty"),
                Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"), Money("AvgSell"))
            .Rows(async ctx =>
            {
                return (await ctx.SaleLineFactsAsync())
                    .GroupBy(l => l.ProductId)
                    .Select(g =>
                    {
                        // Every line in the group has the same product id, so the first line's
                        // product stands for the group.
                        var x = g.First();
                        decimal sales = g.Sum(l => l.Revenue), cost = g.Sum(l => l.Cost), qty = g.Sum(l => l.Qty);
                        return (x, qty, sales, cost);
                    })
                    .OrderByDescending(r => r.sales)
                    .Select(r => Row(r.x.Product, r.x.ProductCode, r.x.Category, r.qty, r.sales, r.cost, r.sales - r.cost, Pct(r.sales - r.cost, r.sales), r.qty > 0 ? r.sales / r.qty : 0m));
            });
        // Profit by Category: Sales, cost and gross profit by category.
        yield return Def("profit-by-category", G, Profit).F(Filters)
            .Cols(Text("Category"), Int("Products"), Qty("Qty"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // The same category name as sales-by-category is used, so both reports name
                // the groups identically.
                return ShareBy(await ctx.SaleLineFactsAsync(), l => l.Category);
            });
        // Profit by Brand: Sales, cost and gross profit by brand.
        yield return Def("profit-by-brand", G, Profit).F(Filters)
            .Cols(Text("Brand"), Int("Products"), Qty("Qty"), Money("Sales", true), Pct("Share"), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // Lines without a product or a brand are collected under "No brand".
                return ShareBy(await ctx.SaleLineFactsAsync(), l => string.IsNullOrEmpty(l.Brand) ? "No brand" : l.Brand);
            });

        // Category Profit by Customer: What each customer's categories contributed in profit.
        yield return Def("category-profit-by-customer", G, Profit).F(Filters)
            .Cols(Text("Customer"), Text("Category"), Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // The key carries the customer id as well as the name, so two customers with the
                // same name stay apart.
                return ProfitBy(
                    await ctx.SaleLineFactsAsync(),
                    l => new { l.CustomerId, l.Customer, l.Category },
                    g => [g.Key.Customer, g.Key.Category]);
            });
        // Category Profit by Supplier: What each supplier's categories contributed in profit.
        yield return Def("category-profit-by-supplier", G, Profit).F(Filters)
            .Cols(Text("Supplier"), Text("Category"), Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // The supplier id keeps same-named suppliers apart, as in the customer cross-tab.
                var suppliers = await ProductSuppliersAsync(ctx);
                return ProfitBy(
                    (await ctx.SaleLineFactsAsync()).Where(l => suppliers.ContainsKey(l.ProductId)),
                    l => new { SupplierId = suppliers[l.ProductId].Id, Supplier = suppliers[l.ProductId].Name, l.Category },
                    g => [g.Key.Supplier, g.Key.Category]);
            });
        // Brand Profit by Customer: What each customer's brands contributed in profit.
        yield return Def("brand-profit-by-customer", G, Profit).F(Filters)
            .Cols(Text("Customer"), Text("Brand"), Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                return ProfitBy(
                    await ctx.SaleLineFactsAsync(),
                    l => new { l.CustomerId, l.Customer, Brand = string.IsNullOrEmpty(l.Brand) ? "No brand" : l.Brand },
                    g => [g.Key.Customer, g.Key.Brand]);
            });
        // Brand Profit by Supplier: What each supplier's brands contributed in profit.
        yield return Def("brand-profit-by-supplier", G, Profit).F(Filters)
            .Cols(Text("Supplier"), Text("Brand"), Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                var suppliers = await ProductSuppliersAsync(ctx);
                return ProfitBy(
                    (await ctx.SaleLineFactsAsync()).Where(l => suppliers.ContainsKey(l.ProductId)),
                    l => new { SupplierId = suppliers[l.ProductId].Id, Supplier = suppliers[l.ProductId].Name, Brand = string.IsNullOrEmpty(l.Brand) ? "No brand" : l.Brand },
                    g => [g.Key.Supplier, g.Key.Brand]);
            });

        // Category — take-home by category: the shelf view, opposite the By-Customer / By-Supplier cross-tab.
        // Brand Profit by Category: What each category's brands contributed in profit.
        yield return Def("brand-profit-by-category", G, Profit).F(Filters)
            .Cols(Text("Category"), Text("Brand"), Money("Sales", true), Money("Cost"), Money("Profit", true), Pct("MarginPct"))
            .Rows(async ctx =>
            {
                // There is no customer or supplier filter here, so every allocated line counts,
                // including walk-in sales.
                return ProfitBy(await ctx.SaleLineFactsAsync(),
                    l => new { l.Category, Brand = string.IsNullOrEmpty(l.Brand) ? "No brand" : l.Brand },
                    g => [g.Key.Category, g.Key.Brand]);
            });

        // Payment Method Sales: Revenue by payment method.
        yield return Def("payment-method", G, View).F(Filters)
            .Cols(Text("Payment"), Int("Receipts"), Money("Amount", true), Pct("Share"))
            .Rows(async ctx =>
            {
                // A hybrid receipt is split across its methods. PaymentParts does that
                // allocation once, so these payment reports reconcile.
                var parts = await PaymentPartsAsync(ctx);
                // The grand total is the sum of the allocated parts. Method shares therefore add
                // up to 100% of the receipt money.
                decimal grand = parts.Sum(x => x.Amount);
                // The count is of payment parts. A hybrid receipt counts once under each method it
                // used.
                return parts.GroupBy(x => x.Method).OrderByDescending(g => g.Sum(x => x.Amount))
                    .Select(g => Row(g.Key, g.Count(), g.Sum(x => x.Amount), Pct(g.Sum(x => x.Amount), grand)));
            });
        // Sales by User: Revenue by the cashier or user who recorded the sale.
        yield return Def("user-performance", G, View).F(Filters)
            .Cols(Text("User"), Int("Invoices"), Money("Sales", true), Money("Avg"))
            .Rows(async ctx =>
            {
                var users = await ctx.Db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);
                // Sales are grouped by user id, not name. A user missing from the Users table is
                // shown as "User #" followed by the id.
                return (await ctx.SaleFactsAsync()).GroupBy(s => s.UserId)
                    .OrderByDescending(g => g.Sum(s => s.Net))
                    .Select(g =>
                    {
                        decimal money = g.Sum(s => s.Net);
                        // The average is the net total per invoice. It is computed through Div, like
                        // the summary average.
                        return Row(users.GetValueOrDefault(g.Key, "User #" + g.Key), g.Count(), money, Div(money, g.Count()));
                    });
            });

        // Cash Out: Money paid out of the drawer that was not a sale.
        yield return Def("cash-out", G, View).F(Filters)
            .Cols(Text("Reason"), Money("Amount", true))
            .Rows(async ctx =>
            {
                // The drawer's non-sale cash out on this model: the cash expenses (by expense type)
                // and the cash payment vouchers (by account) within the report date range.
#if OTHER_DATA_MODEL // no non-sale drawer movements on this model (NonSales, NonSaleMovement)
                var cashOutReasons = await ctx.Database.NonSales
                    .Where(n => n.Movement == NonSaleMovement.CashOut && ctx.DateRange(n.Date))
                    .Select(n => new { n.Reason, n.Amount })
                    .ToListAsync();
#else
                var cashOutReasons = (await ctx.Db.Expenses.AsNoTracking()
                        .Where(e => e.PaymentMode == PaymentMode.Cash && e.ExpenseDate >= ctx.From && e.ExpenseDate < ctx.To)
                        .Select(e => new { Reason = e.ExpenseType, e.Amount }).ToListAsync(ctx.Ct))
                    .Concat(await ctx.Db.AccountVouchers.AsNoTracking()
                        .Where(v => v.Direction == RetailPOS.Domain.Entities.AccountVoucherDirection.Payment && v.PaymentMode == PaymentMode.Cash
                                 && v.VoucherDate >= ctx.From && v.VoucherDate < ctx.To)
                        .Select(v => new { Reason = v.Account!.Name, v.Amount }).ToListAsync(ctx.Ct))
                    .ToList();
#endif

                // Reasons are grouped as stored, so text that differs in case or spacing forms
                // separate rows. Rows are ordered largest amount first.
                return cashOutReasons
                    .GroupBy(n => n.Reason)
                    .Select(g => new NamedTotalFact(g.Key, g.Sum(x => x.Amount)))
                    .OrderByDescending(f => f.Amount)
                    .Select(f => Row(f.Name, f.Amount))
                    .ToList();
            });
    }

    /// <summary>
    /// Every filter field is copied one by one. A field added to ReportParametersDto is lost in the
    /// copy unless it is also added here.
    /// </summary>
    internal static ReportParametersDto Clone(ReportParametersDto p) => new()
    {
        FromDate = p.FromDate, ToDate = p.ToDate, AsOfDate = p.AsOfDate,
        CustomerId = p.CustomerId, SupplierId = p.SupplierId, ProductId = p.ProductId,
        CategoryId = p.CategoryId, BrandId = p.BrandId, WarehouseId = p.WarehouseId,
        UserId = p.UserId, EmployeeId = p.EmployeeId, PaymentMode = p.PaymentMode,
        Days = p.Days, TopN = p.TopN, Search = p.Search,
    };

    /// <summary>Sales, cost and profit grouped by a dimension — the Customer × X reports.</summary>
    private static IEnumerable<object[]> ProfitBy<TKey>(
        IEnumerable<SaleLineFact> lines, Func<SaleLineFact, TKey> key, Func<IGrouping<TKey, SaleLineFact>, object[]> leading)
        => lines.GroupBy(key).Select(g =>
        {
            // The cells after the leading key cells always follow the order sales, cost, profit,
            // margin. Margin is profit over sales: 200 profit on 800 sales gives 25%.
            decimal sales = g.Sum(l => l.Revenue), cost = g.Sum(l => l.Cost);
            return leading(g).Concat([sales, cost, sales - cost, Pct(sales - cost, sales)]).ToArray();
        });

    /// <summary>
    /// The supplier of each product on this model: the supplier of its latest purchase (not cancelled)
    /// dated before the end of the period; a product never bought has none.
    /// </summary>
    private static async Task<Dictionary<int, (int Id, string Name)>> ProductSuppliersAsync(ReportContext ctx)
    {
        var buys = await ctx.Db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoice!.Status != PurchaseInvoiceStatus.Cancelled && l.PurchaseInvoice.InvoiceDate < ctx.To)
            .Select(l => new { l.ProductId, l.PurchaseInvoice!.InvoiceDate, l.PurchaseInvoiceId, l.PurchaseInvoice.SupplierId, l.PurchaseInvoice.Supplier!.Name })
            .ToListAsync(ctx.Ct);
        return buys.GroupBy(b => b.ProductId).ToDictionary(g => g.Key,
            g => g.OrderBy(b => b.InvoiceDate).ThenBy(b => b.PurchaseInvoiceId).Select(b => (b.SupplierId, b.Name)).Last());
    }

    /// <summary>
    /// Receipt money by payment part, with the sale time.
    /// </summary>
    internal static async Task<List<(string Method, decimal Amount, DateTime Date)>> PaymentPartsAsync(ReportContext ctx)
    {
        // A split sale takes its parts from its payment records; any other sale is one part at its net.
        var sales = await ctx.SaleFactsAsync();
        var split = sales.Where(s => s.Mode == PaymentMode.Split).ToDictionary(s => s.Id);
        var splitIds = split.Keys.ToList();
        var parts = await ctx.Db.SalesInvoicePayments.AsNoTracking().Where(p => splitIds.Contains(p.SalesInvoiceId))
            .Select(p => new { p.SalesInvoiceId, p.Mode, p.Amount }).ToListAsync(ctx.Ct);
        return sales.Where(s => s.Mode != PaymentMode.Split).Select(s => (s.Mode.ToString(), s.Net, s.Date))
            .Concat(parts.Select(p => (p.Mode.ToString(), p.Amount, split[p.SalesInvoiceId].Date))).ToList();
    }
#if OTHER_DATA_MODEL // SaleReturnItems, BuyingCost, ReportReasons; SalesReports.ReturnLines (ReturnLinesAsync) loads the return lines on this model
    /// <summary>
    /// Return lines cost what was SOLD, not sell price − discount: the invoice discount
    /// is spread across lines, so a discounted sale would book a loss that never happened.
    /// </summary>
    private static async Task<List<ReturnLineFact>> ReturnLinesAsync(ReportContext ctx)
    {
        var lines = await ctx.Database.SaleReturnItems
            .Include(l => l.SaleReturn!).ThenInclude(r => r!.Sale).ThenInclude(s => s!.Items)
            .Where(l => ctx.DateRange(l.SaleReturn!.Date) && ctx.ReturnNetOfExchange(l.SaleReturn!.BalanceStatus, l.SaleReturn!.Sale!.Status))
            .ToListAsync();
        // The key includes quantity and the buying cost from the matching sale item. Return lines
        // that share all five values merge into one fact and their refunds are summed. Lines that
        // differ in cost stay separate.
        return lines.GroupBy(line =>
            {
                // The Include chain loads the sale with its items, so the batch lookup below runs
                // in memory and not per line.
                var sale = line.SaleReturn!.Sale!;
                return (
                    line.SaleReturn!.Id,
                    line.ProductId,
                    line.ProductName,
                    line.Quantity,
                    ctx.BuyingCost(line.Batch, sale.Items.FirstOrDefault(i => i.ProductId == line.ProductId && i.BatchId == line.BatchId)));
            })
            .Select(g =>
            {
                // Reasons are trimmed, blanks are dropped and duplicates are removed regardless of
                // case. "Damaged" and "damaged " count as one reason.
                var reasons = g.Select(x => x.Reason?.Trim() ?? "")
                    .Where(reason => !string.IsNullOrWhiteSpace(reason))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The reason label falls back in order. A zero returned refund gives Empty, no
                // text gives Unspecified, one distinct text is used as written, and several give
                // Multiple.
                return new ReturnLineFact(
                    g.Key.Id,
                    g.Key.ProductId,
                    g.Key.ProductName,
                    g.Key.Quantity,
                    g.Sum(x => x.Refund),
                    ctx.ReturnedRefund(g.Sum(x => x.Refund)) == 0 ? ReportReasons.Empty
                        : reasons.Count == 0 ? ReportReasons.Unspecified
                        : reasons.Count == 1 ? reasons[0]
                        : ReportReasons.Multiple);
            })
            .ToList();
    }
#endif

    private static IEnumerable<object[]> ShareBy(List<SaleLineFact> lines, Func<SaleLineFact, string> key)
    {
        // Share is against revenue across every line, so lines with no key value still count in
        // the denominator.
        decimal total = lines.Sum(l => l.Revenue);
        // Products counts distinct product ids per group. Quantity and sales are summed from the
        // allocated lines.
        return lines.GroupBy(key)
            .Select(g => new { g.Key, Products = g.Select(l => l.ProductId).Distinct().Count(), Qty = g.Sum(l => l.Qty), Sales = g.Sum(l => l.Revenue), Cost = g.Sum(l => l.Cost) })
            .OrderByDescending(x => x.Sales)
            .Select(x => Row(x.Key, x.Products, x.Qty, x.Sales, Pct(x.Sales, total), x.Cost, x.Sales - x.Cost, Pct(x.Sales - x.Cost, x.Sales)));
    }

}
