/*
 * Builds the catalogue of purchase reports, each declared by chaining a key, group and permission
 * through filters and column definitions to an async row builder that runs later against a report
 * context. Every builder fetches a narrow projection from the database, either directly or through
 * the context's shared purchase or purchase-line helpers. It then does its grouping, totals and
 * sorting in memory with LINQ to Objects. Returned rows must match their declared columns in count
 * and order. Due and open values are always computed here rather than read from storage.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;
using RetailPOS.Application.DTOs;
using static RetailPOS.Infrastructure.Services.Reports.ReportContext;
using static RetailPOS.Infrastructure.Services.Reports.C;

namespace RetailPOS.Infrastructure.Services.Reports
{
    /// <summary>Purchase reports — source: SRS EVVALIA* (PurchaseSummaryRpt, PurchaseRegister, SupplierWisePurchase, PurchaseReturn, ProductPurchase, StockAgainstPurchase, PurchaseRateDiff), plus catalogue additions.</summary>
    internal static class PurchaseReports
    {
        /// <summary>
        /// Group name shared by every definition yielded below.
        /// </summary>
        private const string G = "Purchases";
        /// <summary>
        /// Default permission for these reports; only the two rate reports swap it for
        /// ViewPurchaseRate.
        /// </summary>
        private const PermissionModule View = PermissionModule.ViewReports;

        /// <summary>
        /// Iterator method: definitions are built lazily as the caller enumerates, and the yield
        /// order fixes the order in which the reports are listed.
        /// </summary>
        public static IEnumerable<ReportDefinition> All()
        {
            // Purchase Register (SRS EVVALIA: Purchase Register/Details)
            yield return R.Def("pur-register", G, View).F(ReportFilterKind.Period, ReportFilterKind.Supplier)
                .Cols(Text("InvoiceNo"), Date("Date"), Text("Supplier"), Text("Reference"), Money("SubTotal"), Money("Discount"), Money("Tax"), Money("OtherCharges"), Money("Total"), Money("Paid"), Money("Due"), Code("Status"))
                .Rows(async ctx =>
            {
                // Only scalar fields and the supplier name are projected, so the query does not
                // load whole entities before sorting in memory.
                var rows = await ctx.Purchases().Select(p => new
                    {
                        p.InvoiceNo, p.InvoiceDate, Supplier = p.Supplier.Name, p.ReferenceNo,
                        p.SubTotal, p.DiscountAmount, p.TaxAmount, p.OtherCharges, p.TotalAmount, p.PaidAmount, p.Status
                    })
                    .ToListAsync(ctx.Ct);
                // Due is derived per invoice as TotalAmount minus PaidAmount, e.g. 500 total with
                // 200 paid shows 300; an overpaid invoice yields a negative due.
                return rows.OrderBy(p => p.InvoiceDate).Select(p => Row(
                    p.InvoiceNo, p.InvoiceDate, p.Supplier, p.ReferenceNo, p.SubTotal, p.DiscountAmount, p.TaxAmount, p.OtherCharges, p.TotalAmount,
                    p.PaidAmount, p.TotalAmount - p.PaidAmount, p.Status.ToString()));
            });

            // Daily Purchase Summary (SRS EVVALIA: PurchaseSummaryRpt & PerformaSummary)
            yield return R.Def("pur-summary", G, View).F(ReportFilterKind.Period)
                .Cols(Date("Date"), Int("Invoices"), Money("Total"), Money("Tax"), Money("Paid"), Money("Due"))
                .Rows(async ctx =>
            {
                // Only the four fields needed for the daily sums are fetched; the grouping happens
                // after materialisation.
                var rows = await ctx.Purchases().Select(p => new { p.InvoiceDate, p.TotalAmount, p.TaxAmount, p.PaidAmount }).ToListAsync(ctx.Ct);
                // Grouping on InvoiceDate.Date drops the time of day, so two invoices at 09:00 and
                // 17:30 on the same day fall into one row.
                return rows.GroupBy(p => p.InvoiceDate.Date).OrderBy(g2 => g2.Key)
                    .Select(g2 => Row(g2.Key, g2.Count(), g2.Sum(p => p.TotalAmount), g2.Sum(p => p.TaxAmount),
                        g2.Sum(p => p.PaidAmount), g2.Sum(p => p.TotalAmount - p.PaidAmount)));
            });

            // Monthly Purchase Summary (SRS EVVALIA: Monthly purchase graph)
            yield return R.Def("pur-monthly", G, View).F(ReportFilterKind.Period)
                .Cols(Text("Month"), Int("Invoices"), Money("Total"), Money("Tax"), Money("Paid"), Money("Due"))
                .Rows(async ctx =>
            {
                // Same projection as the daily summary; only the grouping key differs.
                var rows = await ctx.Purchases().Select(p => new { p.InvoiceDate, p.TotalAmount, p.TaxAmount, p.PaidAmount }).ToListAsync(ctx.Ct);
                // Groups are ordered by the MonthKey value itself, so the row order follows how
                // that key sorts.
                return rows.GroupBy(p => MonthKey(p.InvoiceDate)).OrderBy(g2 => g2.Key)
                    .Select(g2 => Row(g2.Key, g2.Count(), g2.Sum(p => p.TotalAmount), g2.Sum(p => p.TaxAmount),
                        g2.Sum(p => p.PaidAmount), g2.Sum(p => p.TotalAmount - p.PaidAmount)));
            });

            // Product Purchase Summary (SRS EVVALIA: ProductPurchase.rpt)
            yield return R.Def("pur-by-product", G, View).F(ReportFilterKind.Period, ReportFilterKind.Product)
                .Cols(Code("Code"), Text("Product"), Qty("Qty"), Money("Value"), Money("AvgCost", false), Money("LastCost", false), Date("LastDate"))
                .Rows(async ctx =>
            {
                // Line-level facts come from the shared helper that the category and rate reports
                // also use.
                var lines = await ctx.PurchaseLineFactsAsync();
                // OrderBy is stable, so when several lines share the latest date, Last picks the
                // one fetched last; its code, name, cost and date fill the Last columns.
                return lines.GroupBy(l => l.ProductId)
                    .Select(g => new { last = g.OrderBy(l => l.Date).Last(), qty = g.Sum(l => l.Qty), value = g.Sum(l => l.Value) })
                    .OrderByDescending(x => x.value)
                    .Select(x => Row(x.last.ProductCode, x.last.Product, x.qty, x.value, Div(x.value, x.qty), x.last.UnitCost, x.last.Date));
            });

            // Supplier-wise Purchase Summary (SRS EVVALIA: SupplierWisePurchase.rpt)
            yield return R.Def("pur-by-supplier", G, View).F(ReportFilterKind.Period, ReportFilterKind.Supplier)
                .Cols(Text("Supplier"), Int("Invoices"), Money("Total"), Money("Paid"), Money("Due"), Pct("Share"))
                .Rows(async ctx =>
            {
                // SupplierId is kept alongside the name so grouping can use the id.
                var rows = await ctx.Purchases().Select(p => new { p.SupplierId, Supplier = p.Supplier.Name, p.TotalAmount, p.PaidAmount }).ToListAsync(ctx.Ct);
                // The grand total spans all fetched invoices and is the base for every supplier's
                // Share value.
                var total = rows.Sum(r => r.TotalAmount);
                // Grouping by id keeps two suppliers with the same name apart; the displayed name
                // is taken from the first invoice in each group.
                return rows.GroupBy(r => r.SupplierId)
                    .Select(g => new { Supplier = g.First().Supplier, Count = g.Count(), Total = g.Sum(r => r.TotalAmount), Paid = g.Sum(r => r.PaidAmount) })
                    .OrderByDescending(x => x.Total)
                    .Select(x => Row(x.Supplier, x.Count, x.Total, x.Paid, x.Total - x.Paid, Pct(x.Total, total)));
            });

            // Category-wise Purchase Summary (Catalogue: purchases by category)
            yield return R.Def("pur-by-category", G, View).F(ReportFilterKind.Period, ReportFilterKind.Category)
                .Cols(Text("Category"), Int("Products"), Qty("Qty"), Money("Value"), Pct("Share"))
                .Rows(async ctx =>
            {
                // Same line facts as the product summary, grouped here by category instead.
                var lines = await ctx.PurchaseLineFactsAsync();
                // Share is measured against the value of all fetched lines, not only those of one
                // category.
                var total = lines.Sum(l => l.Value);
                // Products counts distinct product ids, so a product bought on five lines in one
                // category adds one to that count.
                return lines.GroupBy(l => l.Category)
                    .Select(g => new { g.Key, Products = g.Select(l => l.ProductId).Distinct().Count(), Qty = g.Sum(l => l.Qty), Value = g.Sum(l => l.Value) })
                    .OrderByDescending(x => x.Value)
                    .Select(x => Row(x.Key, x.Products, x.Qty, x.Value, Pct(x.Value, total)));
            });

            // Payment-wise Purchase Summary (SRS EVVALIA: PurchasePaymentModeWise.rpt)
            yield return R.Def("pur-by-payment", G, View).F(ReportFilterKind.Period)
                .Cols(Code("PaymentMode"), Int("Invoices"), Money("Total"), Money("Paid"), Money("Due"))
                .Rows(async ctx =>
            {
                // PaymentMode is fetched as the enum and turned into text only when the row is
                // built.
                var rows = await ctx.Purchases().Select(p => new { p.PaymentMode, p.TotalAmount, p.PaidAmount }).ToListAsync(ctx.Ct);
                // No explicit sort: Enumerable.GroupBy yields groups in order of each mode's first
                // appearance in the fetched rows.
                return rows.GroupBy(p => p.PaymentMode).Select(g => Row(g.Key.ToString(), g.Count(), g.Sum(p => p.TotalAmount), g.Sum(p => p.PaidAmount), g.Sum(p => p.TotalAmount - p.PaidAmount)));
            });

            // Purchase Returns (SRS EVVALIA: PurchaseReturn.rpt)
            yield return R.Def("pur-returns", G, View).F(ReportFilterKind.Period, ReportFilterKind.Supplier)
                .Cols(Text("ReturnNo"), Date("Date"), Text("InvoiceNo"), Text("Supplier"), Text("Reason"), Code("RefundMode"), Code("Status"), Money("Amount"))
                .Rows(async ctx =>
            {
                // Returns filter the period directly, with From inclusive and To exclusive, and
                // apply the supplier filter only when ctx.P.SupplierId is set.
                var rows = await ctx.Db.PurchaseReturns.AsNoTracking()
                    .Where(r => r.ReturnDate >= ctx.From && r.ReturnDate < ctx.To
                        && (ctx.P.SupplierId == null || r.SupplierId == ctx.P.SupplierId))
                    .Select(r => new
                    {
                        r.ReturnNo, r.ReturnDate, r.PurchaseInvoice.InvoiceNo, Supplier = r.Supplier.Name,
                        r.ReturnReason, r.RefundMode, r.ApprovalStatus, r.RefundAmount
                    }).ToListAsync(ctx.Ct);
                // Rows are sorted by return date after fetching; the enum fields are rendered with
                // ToString.
                return rows.OrderBy(r => r.ReturnDate).Select(r => Row(r.ReturnNo, r.ReturnDate, r.InvoiceNo, r.Supplier, r.ReturnReason,
                    r.RefundMode.ToString(), r.ApprovalStatus.ToString(), r.RefundAmount));
            });

            // Rate reports need ViewPurchaseRate rather than the general report permission,
            // because they expose unit costs.
            // Purchase Rate Difference (SRS EVVALIA: PurchaseRateDiff)
            yield return R.Def("rate-diff", G, PermissionModule.ViewPurchaseRate).F(ReportFilterKind.Period)
                .Cols(Date("Date"), Text("Product"), Text("Supplier"), Text("InvoiceNo"), Qty("Qty"), Money("UnitCost", false), Money("Difference", false), Pct("DifferencePct"))
                .Rows(async ctx =>
            {
                // Each product's lines are walked in date order so every line is compared with the
                // one before it.
                var lines = await ctx.PurchaseLineFactsAsync();
                // Rows are collected in a list because each row depends on the previous line of
                // the same product.
                var rows = new List<object[]>();
                foreach (var g in lines.GroupBy(l => l.ProductId))
                {
                    // Reset per product so the first line of each product has no predecessor.
                    decimal? prev = null;
                    foreach (var l in g.OrderBy(l => l.Date))
                    {
                        // The first line reports a difference of 0; for costs 10, 12, 9 the rows
                        // show 0, +2, -3.
                        var diff = prev == null ? 0m : l.UnitCost - prev.Value;
                        // The percentage column is also forced to 0 on the first line instead of
                        // being computed.
                        rows.Add(Row(l.Date, l.Product, l.Supplier, l.InvoiceNo, l.Qty, l.UnitCost, diff, prev == null ? 0m : Pct(diff, prev.Value)));
                        // Updated after the row is added so the next line compares against this
                        // one.
                        prev = l.UnitCost;
                    }
                }
                // Indexes 1 and 0 match the Product and Date positions passed to Row above;
                // changing that argument order breaks this sort.
                return rows.OrderBy(r => (string)r[1]).ThenBy(r => (DateTime)r[0]);
            });

            // Purchase Rate Change (current vs last) (SRS EVVALIA: Product Purchase rate change report)
            yield return R.Def("price-change", G, PermissionModule.ViewPurchaseRate).F(ReportFilterKind.Category)
                .Cols(Text("Product"), Money("FirstCost", false), Money("LastCost", false), Money("Change", false), Pct("ChangePct"), Money("Price", false), Pct("MarginPct"))
                .Rows(async ctx =>
            {
                // Products supply the current price that sits next to each cost change.
                var products = await ctx.ProductsAsync(false);
                var prices = products.ToDictionary(p => p.Id, p => p.Price);
                var lines = await ctx.PurchaseLineFactsAsync();
                return lines.GroupBy(l => l.ProductId)
                    .Select(g =>
                    {
                        // Sorting by date makes the first element the earliest cost and the last
                        // element the latest.
                        var ordered = g.OrderBy(l => l.Date).ToList();
                        // A product with a single line gets equal First and Last and is dropped by
                        // the filter below.
                        return new { Id = g.Key, ordered[0].Product, First = ordered[0].UnitCost, Last = ordered[^1].UnitCost };
                    })
                    .Where(x => x.First != x.Last)
                    .OrderByDescending(x => Pct(x.Last - x.First, x.First))
                    .Select(x =>
                    {
                        // If the product is missing from the dictionary, TryGetValue leaves
                        // current at its default value.
                        prices.TryGetValue(x.Id, out var current);
                        return Row(x.Product, x.First, x.Last, x.Last - x.First, Pct(x.Last - x.First, x.First), current, Pct(current - x.Last, current));
                    });
            });

            // Purchase Order Register (SRS EVVALIA: Purchase Order Report (PO_Rpt))
            yield return R.Def("po-register", G, View).F(ReportFilterKind.Period, ReportFilterKind.Supplier)
                .Cols(Text("PoNo"), Date("Date"), Date("ExpectedDate"), Text("Supplier"), Code("Status"), Qty("Ordered"), Qty("Received"), Money("OpenValue"), Int("DaysLate", false))
                .Rows(async ctx =>
            {
                // Only orders not yet Received or Cancelled are listed; the supplier filter
                // applies when ctx.P.SupplierId is set.
                var rows = await ctx.Db.PurchaseOrders.AsNoTracking()
                    .Where(o => o.Status != PurchaseOrderStatus.Received && o.Status != PurchaseOrderStatus.Cancelled)
                    .Where(o => ctx.P.SupplierId == null || o.SupplierId == ctx.P.SupplierId)
                    .Select(o => new
                    {
                        o.PoNo, o.OrderDate, o.ExpectedDate, Supplier = o.Supplier.Name, o.Status,
                        Lines = o.Lines.Select(l => new { l.QtyOrdered, l.QtyReceived, l.UnitCost }).ToList()
                    })
                    .ToListAsync(ctx.Ct);
                // Open value clamps each line at zero, so a line with 10 ordered and 12 received
                // adds nothing. DaysLate counts whole days past ExpectedDate: an order expected
                // three days ago shows 3, while one expected today, later, or with no date shows
                // 0.
                return rows.OrderBy(o => o.OrderDate).Select(o => Row(o.PoNo, o.OrderDate, o.ExpectedDate, o.Supplier, o.Status.ToString(),
                    o.Lines.Sum(l => l.QtyOrdered), o.Lines.Sum(l => l.QtyReceived),
                    o.Lines.Sum(l => Math.Max(0m, l.QtyOrdered - l.QtyReceived) * l.UnitCost),
                    o.ExpectedDate == null || o.ExpectedDate.Value.Date >= System.DateTime.Today ? 0 : (System.DateTime.Today - o.ExpectedDate.Value.Date).Days));
            });

            // Open / Pending Purchase Orders (SRS EVVALIA: Pending purchase order)
            yield return R.Def("po-open", G, View).F(ReportFilterKind.Period, ReportFilterKind.Supplier)
                .Cols(Text("Product"), Int("Orders"), Qty("OpenQty"), Money("OpenValue"))
                .Rows(async ctx =>
            {
                // The same open-status and supplier conditions as the order register, applied per
                // line, plus a category filter on the line's product.
                var rows = await ctx.Db.PurchaseOrderLines.AsNoTracking()
                    .Where(l => l.PurchaseOrder.Status != PurchaseOrderStatus.Received && l.PurchaseOrder.Status != PurchaseOrderStatus.Cancelled)
                    .Where(l => ctx.P.SupplierId == null || l.PurchaseOrder.SupplierId == ctx.P.SupplierId)
                    .Where(l => ctx.P.CategoryId == null || l.Product.CategoryId == ctx.P.CategoryId)
                    .Select(l => new { l.ProductId, Product = l.Product.Name, l.PurchaseOrderId, l.QtyOrdered, l.QtyReceived, l.UnitCost })
                    .ToListAsync(ctx.Ct);
                // Lines with nothing left to receive are removed before grouping. Orders counts
                // distinct purchase orders, so two lines of one product on the same order count
                // once.
                return rows.Where(l => l.QtyOrdered > l.QtyReceived).GroupBy(l => l.ProductId)
                    .Select(g => Row(g.First().Product, g.Select(l => l.PurchaseOrderId).Distinct().Count(),
                        g.Sum(l => l.QtyOrdered - l.QtyReceived), g.Sum(l => (l.QtyOrdered - l.QtyReceived) * l.UnitCost)));
            });
        }
    }
}
