using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;
using static RetailPOS.Infrastructure.Services.Reports.ReportContext;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// The source catalog. One place that owns, for each report data set:
///   • the <b>module</b> it draws from and the <b>permission</b> that unlocks it;
///   • the <b>dimensions</b> an analyst groups and filters by;
///   • the <b>measures</b> they aggregate — including the derived ones (margin, average price,
///     turnover, days) computed from the rows, never stored;
///   • the <b>rows</b> each source loads.
/// </summary>
internal static partial class StudioSources
{
    /// <summary>Every source, in the order they are listed.</summary>
    public static IEnumerable<StudioSource> All()
    {
        // ── Sales ────────────────────────────────────────────────────────────────

        // One row per sale line.
        var line = Src<SaleRow>.Def("sales.lines", "Sales", PermissionModule.Reports)
            .Defaults("Date", "InvoiceNo", "Customer", "Product", "Qty", "Sales", "Tax", "LineTotal")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.SalesLinesAsync(ctx.From, ctx.To))
                .Select(l => new SaleRow(l)).ToList())
#else
            .Load(SalesAsync)
#endif
            .Date("Date", "Document", r => r.L.Date)
            .Time("DateTime", "Document", r => r.L.Date)
            .Text("InvoiceNo", "Document", r => r.L.InvoiceNo)
            .Text("Cashier", "Document", r => r.L.User)
            .Text("Warehouse", "Document", r => r.Warehouse)
            .Text("Terminal", "Document", r => r.Terminal)
            .Code("PaymentMode", "Document", r => r.PaymentMode)
            .Text("Customer", "Customer", r => r.L.Customer)
            .Text("CustomerCode", "Customer", r => r.C?.Code)
            .Text("City", "Customer", r => r.C?.City)
            .Code("CustomerType", "Customer", r => r.C?.Type)
            .Text("Group", "Customer", r => r.C?.Group)
            .Text("Route", "Customer", r => r.C?.Route)
            .Text("Channel", "Customer", r => r.C?.Channel);

        // Margin and AvgPrice are ratios rebuilt from summed Profit over Sales and Sales over Qty
        // when grouped. Profit 30 on sales 200 gives 30 * 100 / 200 = 15.
        ProductFields(line, r => r.P, r => r.Local)
            // ── Quantities ──
            .Qty("Qty", "Quantities", r => r.L.Qty)
            .Int("Lines", "Quantities", _ => 1)
            // ── Prices ──
            .Price("UnitPrice", "Prices", r => r.L.UnitPrice, StudioAggregate.Avg)
            .Price("ListPrice", "Prices", r => r.L.ListPrice, StudioAggregate.Avg)
            .Price("MinPrice", "Prices", r => r.L.MinPrice, StudioAggregate.Avg)
            .Pct("DiscountPct", "Prices", r => r.L.DiscountPct, StudioAggregate.Avg)
            .Pct("TaxRate", "Prices", r => r.L.TaxPct, StudioAggregate.Avg)
            // ── Amounts ──
            .Money("LineDiscount", "Amounts", r => Math.Round(r.L.LineDiscount, 2))
            .Money("LineTotal", "Amounts", r => r.L.LineTotal)
            .Money("Tax", "Amounts", r => r.L.LineTax)
            .Money("Sales", "Amounts", r => r.L.Revenue)
            .Money("Cost", "Profit", r => r.L.Cost, sensitive: true)
            .Money("Profit", "Profit", r => r.L.Profit, sensitive: true)
            .Ratio("Margin", "Profit", StudioFieldKind.Percent, "Profit", "Sales", 100m, r =>
                r.L.Revenue == 0 ? null : r.L.Profit * 100m / r.L.Revenue, sensitive: true)
            .Ratio("AvgPrice", "Prices", StudioFieldKind.Money, "Sales", "Qty", 1m, r =>
                r.L.Qty == 0 ? null : r.L.Revenue / r.L.Qty);
        yield return line.Build();

        // One row per invoice.
        var invoice = Src<InvoiceRow>.Def("sales.invoices", "Sales", PermissionModule.Reports)
            .Defaults("Date", "InvoiceNo", "Customer", "Cashier", "PaymentMode", "Net", "Collected", "OnAccount")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.SalesInvoicesAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(InvoicesAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Time("DateTime", "Document", r => r.Date)
            .Text("InvoiceNo", "Document", r => r.InvoiceNo)
            .Code("Status", "Document", r => r.Status)
            .Text("Cashier", "Document", r => r.Cashier)
            .Text("Warehouse", "Document", r => r.Warehouse)
            .Text("Terminal", "Document", r => r.Terminal)
            .Code("PaymentMode", "Document", r => r.PaymentMode)
            .Code("InvoiceKind", "Document", r => r.B2B == true ? "B2B" : r.B2B == false ? "B2C" : "NotStated")
            .Text("Customer", "Customer", r => r.C?.Name)
            .Text("Phone", "Customer", r => r.C?.Phone)
            .Text("City", "Customer", r => r.C?.City)
            .Code("CustomerType", "Customer", r => r.C?.Type)
            .Text("TaxNo", "Customer", r => r.C?.VatNumber)
            // ── Quantities ──
            .Int("Invoices", "Quantities", _ => 1)
            .Int("Items", "Quantities", r => r.Items)
            .Qty("Qty", "Quantities", r => r.Qty)
            // ── Amounts ──
            .Money("SubTotal", "Amounts", r => r.SubTotal)
            .Money("Discount", "Amounts", r => r.Discount)
            .Money("Tax", "Amounts", r => r.Tax)
            .Money("Rounding", "Amounts", r => r.Rounding)
            .Money("Net", "Amounts", r => r.Net)
            .Money("Paid", "Amounts", r => r.Paid)
            .Money("ChangeGiven", "Amounts", r => r.Change)
            .Money("Collected", "Amounts", r => r.Kept)
            .Money("OnAccount", "Amounts", r => r.OnAccount)
            .Ratio("AvgInvoice", "Amounts", StudioFieldKind.Money, "Net", "Invoices", 1m, r => r.Net)
            .Text("VoidReason", "Document", r => r.VoidReason)
            .Time("VoidedAt", "Document", r => r.VoidedAt);
        // AvgInvoice divides summed Net by summed Invoices. Each row is one invoice, so the row
        // value is just Net. Three invoices netting 300 give 100.
        yield return invoice.Build();

        // One row per return line.
        var ret = Src<ReturnRow>.Def("sales.returnLines", "Sales", PermissionModule.Reports)
            .Defaults("Date", "ReturnNo", "Customer", "Product", "Qty", "Amount", "Reason")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.SalesReturnsAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(ReturnsAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Text("ReturnNo", "Document", r => r.ReturnNo)
            .Text("InvoiceNo", "Document", r => r.InvoiceNo)
            .Code("RefundMode", "Document", r => r.RefundMode)
            .Code("Status", "Document", r => r.Status)
            .Text("Reason", "Document", r => r.Reason)
            .Text("Customer", "Customer", r => r.C?.Name)
            .Text("City", "Customer", r => r.C?.City);
        // Returns reuse the shared product fields. Lines is 1 per row, so summing it counts return
        // lines.
        ProductFields(ret, r => r.P, r => r.Local)
            .Qty("Qty", "Quantities", r => r.Qty)
            .Int("Lines", "Quantities", _ => 1)
            .Money("Amount", "Amounts", r => r.Amount);
        yield return ret.Build();

        // ── Purchase ─────────────────────────────────────────────────────────────

        var pline = Src<PurchaseRow>.Def("purchase.lines", "Purchases", PermissionModule.Reports)
            .Defaults("Date", "InvoiceNo", "Supplier", "Product", "Qty", "UnitCost", "Value")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.PurchaseLinesAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(PurchasesAsync)
#endif
            .Date("Date", "Document", r => r.L.Date)
            .Text("InvoiceNo", "Document", r => r.L.InvoiceNo)
            .Text("Supplier", "Document", r => r.L.Supplier)
            .Text("Warehouse", "Document", r => r.Warehouse);
        // Total is Value plus Tax per line. AvgCost is rebuilt as summed Value over summed Qty,
        // and is null on zero quantity.
        ProductFields(pline, r => r.P, r => r.Local)
            .Qty("Qty", "Quantities", r => r.L.Qty)
            .Int("Lines", "Quantities", _ => 1)
            .Price("UnitCost", "Prices", r => r.L.UnitCost, StudioAggregate.Avg)
            .Pct("DiscountPct", "Prices", r => r.L.DiscountPct, StudioAggregate.Avg)
            .Pct("TaxRate", "Prices", r => r.L.TaxPct, StudioAggregate.Avg)
            .Money("Value", "Amounts", r => r.L.Value)
            .Money("Tax", "Amounts", r => r.L.Tax)
            .Money("Total", "Amounts", r => r.L.Value + r.L.Tax)
            .Ratio("AvgCost", "Prices", StudioFieldKind.Money, "Value", "Qty", 1m, r =>
                r.L.Qty == 0 ? null : r.L.Value / r.L.Qty);
        yield return pline.Build();

        // One row per purchase invoice.
        var pinv = Src<PurchaseInvoiceRow>.Def("purchase.invoices", "Purchases", PermissionModule.Reports)
            .Defaults("Date", "InvoiceNo", "Supplier", "Total", "Paid", "Due", "Status")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.PurchaseInvoicesAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(PurchaseInvoicesAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Text("InvoiceNo", "Document", r => r.InvoiceNo)
            .Text("Supplier", "Document", r => r.Supplier)
            .Text("Reference", "Document", r => r.Reference)
            .Code("Status", "Document", r => r.Status)
            .Code("PaymentMode", "Document", r => r.PaymentMode)
            .Text("Warehouse", "Document", r => r.Warehouse)
            .Code("InvoiceKind", "Document", r => r.B2B == true ? "B2B" : r.B2B == false ? "B2C" : "NotStated")
            .Date("DueDate", "Document", r => r.DueDate)
            .Int("DaysOverdue", "Document", r => r.Status is "Paid" or "Cancelled" || r.DueDate == null || r.DueDate.Value.Date >= DateTime.Today
                            ? 0 : (DateTime.Today - r.DueDate.Value.Date).Days,
                            StudioAggregate.Max)
            .Int("Invoices", "Quantities", _ => 1)
            .Money("SubTotal", "Amounts", r => r.SubTotal)
            .Money("Discount", "Amounts", r => r.Discount)
            .Money("Tax", "Amounts", r => r.Tax)
            .Money("OtherCharges", "Amounts", r => r.OtherCharges)
            .Money("Total", "Amounts", r => r.Status == "Cancelled" ? 0 : r.Total)
            .Money("Paid", "Amounts", r => r.Status == "Cancelled" ? 0 : r.Paid)
            .Money("Due", "Amounts", r => r.Status == "Cancelled" ? 0 : r.Total - r.Paid);
        // Cancelled invoices still count in Invoices but add 0 to Total, Paid and Due. DaysOverdue
        // is 0 when paid, cancelled, undated or not yet due, and its Max gives the oldest overdue
        // invoice in a group.
        yield return pinv.Build();

        // ── Stock ────────────────────────────────────────────────────────────────

        // One row per product per warehouse.
        var stock = Src<StockRow>.Def("stock.items", "Inventory", PermissionModule.Stock)
            .Defaults("Code", "Product", "Opening", "Purchased", "Sold", "Closing", "UnitCost", "ClosingValue")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(LoadStockAsync)
#else
            .Load(async ctx => (await LoadStockRowsAsync(ctx)).ToList())
#endif
            .Text("Warehouse", "Item", r => r.Warehouse);
        // Stock movements here are signed, so Sold, TransferOut and PurchaseReturned are negated
        // for display as positive quantities. For example, Sold of -4 with SalesValue 100 gives an
        // AvgSoldPrice of 100 / 4 = 25.
        ProductFields(stock, r => r.P, r => r.Local)
            .Bool("Active", "Item", r => r.P.IsActive)
            .Bool("Service", "Item", r => r.P.IsService)
            .Bool("TracksBatches", "Item", r => r.P.TracksBatches)
            .Bool("ColdChain", "Item", r => r.P.ColdChain)
            .Pct("TaxRate", "Prices", r => r.P.TaxRate, StudioAggregate.Max)
            .Price("UnitCost", "Prices", r => r.P.Cost, StudioAggregate.Max, sensitive: true)
            .Price("SalePrice", "Prices", r => r.P.Price, StudioAggregate.Max)
            .Price("MinPrice", "Prices", r => r.P.MinPrice, StudioAggregate.Max)
            .Ratio("AvgPurchaseCost", "Prices", StudioFieldKind.Money, "PurchaseValue", "Purchased", 1m,
                r => r.Purchased == 0 ? null : r.PurchaseValue / r.Purchased, sensitive: true)
            .Price("LastPurchaseCost", "Prices", r => r.LastPurchaseCost, StudioAggregate.Max, sensitive: true)
            .Date("LastPurchase", "Prices", r => r.LastPurchaseDate)
            .Text("LastSupplier", "Prices", r => r.LastSupplier)
            .Price("LastSalePrice", "Prices", r => r.LastSalePrice, StudioAggregate.Max)
            .Date("LastSale", "Prices", r => r.LastSaleDate)
            .Price("MinSoldPrice", "Prices", r => r.MinSoldPrice, StudioAggregate.Min)
            .Price("MaxSoldPrice", "Prices", r => r.MaxSoldPrice, StudioAggregate.Max)
            .Ratio("AvgSoldPrice", "Prices", StudioFieldKind.Money, "SalesValue", "SoldQty", 1m,
                r => r.Sold == 0 ? null : r.SalesValue / -r.Sold)
            .Int("DaysSinceSale", "Prices", r => r.LastSaleDate == null ? null : (DateTime.Today - r.LastSaleDate.Value.Date).Days,
                            StudioAggregate.Min)
            // ── Quantities ──
            .Qty("Opening", "Quantities", r => r.Opening)
            .Qty("Purchased", "Quantities", r => r.Purchased)
            .Qty("PurchaseReturned", "Quantities", r => -r.PurchaseReturned)
            .Qty("SoldQty", "Quantities", r => -r.Sold)
            .Qty("Sold", "Quantities", r => -r.Sold)
            .Qty("Returned", "Quantities", r => r.SalesReturned)
            .Qty("Adjusted", "Quantities", r => r.Adjusted)
            .Qty("TransferIn", "Quantities", r => r.TransferIn)
            .Qty("TransferOut", "Quantities", r => -r.TransferOut)
            .Qty("ProductionNet", "Quantities", r => r.Production)
            .Qty("OtherMovement", "Quantities", r => r.Other)
            .Qty("Closing", "Quantities", r => r.Closing)
            .Qty("ReorderLevel", "Quantities", r => r.P.ReorderLevel, StudioAggregate.Max)
            .Qty("MaxLevel", "Quantities", r => r.P.MaxLevel, StudioAggregate.Max)
            .Qty("SuggestedQty", "Quantities", r => r.P.ReorderLevel > 0 && r.Closing <= r.P.ReorderLevel
                            ? Math.Max(0, (r.P.MaxLevel > r.P.ReorderLevel ? r.P.MaxLevel : r.P.ReorderLevel * 2) - r.Closing) : 0)
            .Bool("BelowReorder", "Quantities", r => r.P.ReorderLevel > 0 && r.Closing <= r.P.ReorderLevel)
            // ── Values ──
            .Money("OpeningValue", "Values", r => r.Opening * r.P.Cost, sensitive: true)
            .Money("PurchaseValue", "Values", r => r.PurchaseValue, sensitive: true)
            .Money("ClosingValue", "Values", r => r.Closing * r.P.Cost, sensitive: true)
            .Money("SaleValue", "Values", r => r.Closing * r.P.Price)
            .Money("SalesValue", "Values", r => r.SalesValue)
            .Money("CostOfSales", "Values", r => r.CostOfSales, sensitive: true)
            .Money("Profit", "Values", r => r.SalesValue - r.CostOfSales, sensitive: true)
            .Ratio("Margin", "Values", StudioFieldKind.Percent, "Profit", "SalesValue", 100m, r =>
                r.SalesValue == 0 ? null : (r.SalesValue - r.CostOfSales) * 100m / r.SalesValue, sensitive: true)
            .Ratio("Turnover", "Values", StudioFieldKind.Integer, "CostOfSales", "ClosingValue", 1m, r =>
                r.Closing * r.P.Cost == 0 ? null : r.CostOfSales / (r.Closing * r.P.Cost), sensitive: true);
        yield return stock.Build();

        // One row per stock movement.
        var move = Src<MoveRow>.Def("stock.movements", "Inventory", PermissionModule.Stock)
            .Defaults("DateTime", "Product", "Warehouse", "Movement", "In", "Out")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.StockMovementsAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(MovementsAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Time("DateTime", "Document", r => r.Date)
            .Text("Warehouse", "Document", r => r.Warehouse)
            .Code("Movement", "Document", r => r.Movement)
            .Int("ReferenceId", "Document", r => r.ReferenceId, StudioAggregate.None);
        // Qty is signed, so +5 shows as In 5 and Out 0, while -3 shows as In 0 and Out 3. NetQty
        // keeps the sign. ReferenceId uses no aggregate so ids are never summed.
        ProductFields(move, r => r.P, r => r.Local)
            .Qty("In", "Quantities", r => r.Qty > 0 ? r.Qty : 0)
            .Qty("Out", "Quantities", r => r.Qty < 0 ? -r.Qty : 0)
            .Qty("NetQty", "Quantities", r => r.Qty)
            .Int("Entries", "Quantities", _ => 1)
            .Price("UnitCost", "Values", r => r.UnitCost, StudioAggregate.Avg, sensitive: true)
            .Money("Value", "Values", r => r.Qty * r.UnitCost, sensitive: true);
        yield return move.Build();

        // One row per batch on hand.
        var batch = Src<BatchRow>.Def("stock.batches", "Inventory", PermissionModule.Stock)
            .NoPeriod()                               // on hand now, regardless of the period
            .Defaults("Product", "BatchNo", "Expiry", "DaysLeft", "Qty", "CostValue")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.OnHandBatchesAsync()).ToList())
#else
            .Load(BatchesAsync)
#endif
            .Text("BatchNo", "Batch", r => r.BatchNo)
            .Date("Expiry", "Batch", r => r.Expiry)
            .Int("DaysLeft", "Batch", r => r.Expiry == null ? null : (r.Expiry.Value.Date - DateTime.Today).Days, StudioAggregate.Min)
            .Bool("Expired", "Batch", r => r.Expiry != null && r.Expiry.Value.Date < DateTime.Today);
        // Batches ignore the period. DaysLeft uses Min so a group shows its soonest expiry.
        // Expired compares dates only, so a batch expiring today is not yet expired and shows
        // DaysLeft 0.
        ProductFields(batch, r => r.P, r => r.Local)
            .Qty("Qty", "Quantities", r => r.Qty)
            .Price("UnitCost", "Values", r => r.Cost, StudioAggregate.Avg, sensitive: true)
            .Money("CostValue", "Values", r => r.Qty * r.Cost, sensitive: true);
        yield return batch.Build();

        // ── Customers ────────────────────────────────────────────────────────────

        // One row per customer: who they are, what they have bought, what they owe.
        var cust = Src<CustomerRow>.Def("customers", "Customers", PermissionModule.Customers)
            .Defaults("Customer", "Phone", "Opening", "Sales", "Payments", "Closing")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx =>
            {
                // Movements run from no start date up to To, so Opening and Closing reflect the
                // whole account history and not just the chosen period.
                var moves = await ctx.Facts.CustomerMovementsAsync(null, ctx.To);
                var people = await ctx.Query.Customers();
                // bills stays a query, so the grouping below runs in the database and only one
                // summary row per customer and account pair comes back.
                var bills = ctx.Query.CustomerInvoices();
                // First and last sale, and the number of orders, per customer or account.
                var last = await bills.GroupBy(i => new { i.CustomerId, i.AccountId })
                    .Select(g => new { g.Key.CustomerId, g.Key.AccountId, Last = g.Max(i => (DateTime?)i.InvoiceDate.Date),
                                       First = g.Min(i => (DateTime?)i.InvoiceDate.Date), Orders = g.Count() })
                    .ToListAsync();

                // Each customer scans the whole grouped list, so the work grows with customers
                // times groups.
                return people.Select(p =>
                {
                    // A customer without a ledger account gets no movement slice. The zero slice
                    // further down makes its balances count as 0 instead of null.
                    var m = p.AccountId == null ? null : moves.GetValueOrDefault(p.AccountId.Value);
                    // Sales match on the customer id or on a shared account, so one customer can
                    // collect several summary groups. Their order counts are added together and
                    // their dates merged.
                    var l = last.Where(x => x.CustomerId == p.Id || (p.AccountId != null && x.AccountId == p.AccountId)).ToList();
                    // DefaultIfEmpty().Max() and .Min() give null first and last dates when the
                    // customer has never bought, which keeps DaysSince null.
                    return new CustomerRow(
                        p,
                        m ?? new MovementSlice(0, 0, 0, 0, 0),
                        l.Where(x => x.Last != null).Select(x => x.Last).DefaultIfEmpty().Max(),
                        l.Where(x => x.First != null).Select(x => x.First).DefaultIfEmpty().Min(),
                        l.Sum(x => x.Orders));
                }).ToList();
            })
#else
            .Load(CustomersAsync)
#endif
            // ── Customer ──
            .Text("Code", "Customer", r => r.C.Code)
            .Text("Customer", "Customer", r => r.C.Name)
            .Text("Phone", "Customer", r => r.C.Phone)
            .Text("City", "Customer", r => r.C.City)
            .Code("CustomerType", "Customer", r => r.C.Type)
            .Text("Group", "Customer", r => r.C.Group)
            .Text("Route", "Customer", r => r.C.Route)
            .Text("Channel", "Customer", r => r.C.Channel)
            .Text("TaxNo", "Customer", r => r.C.VatNumber)
            .Bool("Active", "Customer", r => r.C.IsActive)
            // ── Activity ──
            .Int("Customers", "Activity", _ => 1)
            .Int("Invoices", "Activity", r => r.Invoices)
            .Date("FirstPurchase", "Activity", r => r.First)
            .Date("LastPurchase", "Activity", r => r.Last)
            .Int("DaysSince", "Activity", r => r.Last == null ? null : (DateTime.Today - r.Last.Value.Date).Days,
                            StudioAggregate.Min)
            .Money("LifetimeSales", "Activity", r => r.LifetimeSales)
            .Int("LoyaltyPoints", "Activity", r => r.C.LoyaltyPoints)
            .Pct("DiscountPct", "Activity", r => r.C.DiscountPct, StudioAggregate.Avg)
            // ── Balance ──
            .Money("CreditLimit", "Balance", r => r.C.CreditLimit)
            .Money("Opening", "Balance", r => r.M.Opening)
            .Money("Sales", "Balance", r => r.M.Sales)
            .Money("PaidAtSale", "Balance", r => r.M.PaidAtSale)
            .Money("Payments", "Balance", r => r.M.Payments)
            .Money("Returns", "Balance", r => r.M.Returns)
            .Money("Closing", "Balance", r => r.M.Closing)
            .Money("OverLimit", "Balance", r => r.C.CreditLimit > 0 && r.M.Closing > r.C.CreditLimit
                            ? r.M.Closing - r.C.CreditLimit : 0);
        // OverLimit counts only when a credit limit above zero is set. A limit of 500 with a
        // closing balance of 650 gives 150, and any balance within the limit gives 0.
        yield return cust.Build();

        // One row per on-account receipt.
        var cpay = Src<PaymentRow>.Def("customer.payments", "Customers", PermissionModule.CustomerPayments)
            .Defaults("Date", "ReceiptNo", "Customer", "PaymentMode", "Amount")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.CustomerPaymentsAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(CustomerPaymentsAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Text("ReceiptNo", "Document", r => r.ReceiptNo)
            .Text("Customer", "Document", r => r.Party)
            .Text("Phone", "Document", r => r.Phone)
            .Code("PaymentMode", "Document", r => r.Mode)
            .Text("Reference", "Document", r => r.Reference)
            .Text("SlipNo", "Document", r => r.SlipNo)
            .Int("Receipts", "Amounts", _ => 1)
            .Money("Amount", "Amounts", r => r.Amount);
        yield return cpay.Build();

        // ── Suppliers ────────────────────────────────────────────────────────────

        var sup = Src<SupplierRow>.Def("suppliers", "Suppliers", PermissionModule.Suppliers)
            .Defaults("Supplier", "Opening", "Purchases", "Payments", "Closing")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx =>
            {
                // As with customers, the movements run to To from no start so the supplier
                // balances cover all history.
                var moves = await ctx.Facts.SupplierMovementsAsync(null, ctx.To);
                var people = await ctx.Query.Suppliers();
                var bills = ctx.Query.PurchaseInvoices();
                // Grouped in the database by supplier and account. Only the last invoice date and
                // the count are kept, since suppliers have no first-purchase field.
                var last = await bills.GroupBy(i => new { i.SupplierId, i.AccountId })
                    .Select(g => new { g.Key.SupplierId, g.Key.AccountId, Last = g.Max(i => (DateTime?)i.InvoiceDate.Date), Count = g.Count() })
                    .ToListAsync();
                return people.Select(p =>
                {
                    // Suppliers with no account get a zero slice below instead of null balances.
                    var m = p.AccountId == null ? null : moves.GetValueOrDefault(p.AccountId.Value);
                    // Matching by either id or shared account can merge several groups for one
                    // supplier, whose counts are added.
                    var l = last.Where(x => x.SupplierId == p.Id || (p.AccountId != null && x.AccountId == p.AccountId)).ToList();
                    return new SupplierRow(p, m ?? new MovementSlice(0, 0, 0, 0, 0),
                        l.Where(x => x.Last != null).Select(x => x.Last).DefaultIfEmpty().Max(), l.Sum(x => x.Count));
                }).ToList();
            })
#else
            .Load(SuppliersAsync)
#endif
            .Text("Code", "Supplier", r => r.Code)
            .Text("Supplier", "Supplier", r => r.Name)
            .Text("Phone", "Supplier", r => r.Phone)
            .Text("City", "Supplier", r => r.City)
            .Text("PaymentTerm", "Supplier", r => r.Term)
            .Bool("Active", "Supplier", r => r.IsActive)
            .Int("Invoices", "Activity", r => r.Invoices)
            .Date("LastPurchase", "Activity", r => r.Last)
            .Money("CreditLimit", "Balance", r => r.CreditLimit)
            .Money("Opening", "Balance", r => r.M.Opening)
            .Money("Purchases", "Balance", r => r.M.Purchases)
            .Money("PaidAtPurchase", "Balance", r => r.M.PaidAtPurchase)
            .Money("Payments", "Balance", r => r.M.Payments)
            .Money("Returns", "Balance", r => r.M.Returns)
            .Money("Closing", "Balance", r => r.M.Closing);
        yield return sup.Build();

        // One row per supplier payment.
        var spay = Src<PaymentRow>.Def("supplier.payments", "Suppliers", PermissionModule.SupplierPayments)
            .Defaults("Date", "ReceiptNo", "Supplier", "PaymentMode", "Amount")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.SupplierPaymentsAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(SupplierPaymentsAsync)
#endif
            .Date("Date", "Document", r => r.Date)
            .Text("ReceiptNo", "Document", r => r.ReceiptNo)
            .Text("Supplier", "Document", r => r.Party)
            .Code("PaymentMode", "Document", r => r.Mode)
            .Text("Reference", "Document", r => r.Reference)
            .Int("Receipts", "Amounts", _ => 1)
            .Money("Amount", "Amounts", r => r.Amount);
        yield return spay.Build();

        // ── Cash ──────────────────────────────────────────────────────────────────

        // One row per expense.
        var exp = Src<ExpenseRow>.Def("expenses", "Cash", PermissionModule.Expenses)
            .Defaults("Date", "Category", "ExpenseType", "PaidTo", "Amount")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.Expenses())
                .Where(e => e.ExpenseDate.Date >= ctx.From.Date && e.ExpenseDate.Date <= ctx.To.Date)
                .Select(e => new ExpenseRow(e)).ToList())
#else
            .Load(ExpensesAsync)
#endif
            .Date("Date", "Expense", r => r.Date)
            .Text("Category", "Expense", r => r.Category)
            .Text("ExpenseType", "Expense", r => r.Type)
            .Text("PaidTo", "Expense", r => r.PaidTo)
            .Text("Description", "Expense", r => r.Description)
            .Code("PaymentMode", "Expense", r => r.Mode)
            .Int("Entries", "Amounts", _ => 1)
            .Money("Amount", "Amounts", r => r.Amount);
        // Expenses are filtered after loading, by calendar day with both ends inclusive, so any
        // time of day on From or To is ignored.
        yield return exp.Build();

        // One row per journal line — the general ledger itself.
        var jrn = Src<JournalRow>.Def("journal.lines", "Accounts", PermissionModule.ChartOfAccounts)
            .Defaults("Date", "VoucherNo", "Account", "Debit", "Credit")
            .Load(async ctx => (await ctx.Facts.JournalLinesAsync(ctx.From, ctx.To, null, false))
                .Select(l => new JournalRow(l)).ToList())
            .Date("Date", "Voucher", r => r.L.Date)
            .Text("VoucherNo", "Voucher", r => r.L.VoucherNo)
            .Code("VoucherType", "Voucher", r => r.L.Type.ToString())
            .Text("Description", "Voucher", r => r.L.Description)
            .Text("Reference", "Voucher", r => r.L.Reference)
            .Text("Code", "Account", r => r.L.AccountCode)
            .Text("Account", "Account", r => r.L.AccountName)
            .Code("Type", "Account", r => r.L.AccountType.ToString())
            .Money("Debit", "Amounts", r => r.L.Debit)
            .Money("Credit", "Amounts", r => r.L.Credit)
            .Money("NetMovement", "Amounts", r => r.L.Debit - r.L.Credit)
            .Int("Lines", "Amounts", _ => 1);
        // NetMovement is Debit minus Credit, so a credit-heavy line is negative. Lines is 1 per
        // journal line.
        yield return jrn.Build();

        // One row per cash-drawer shift.
        var shift = Src<ShiftRow>.Def("shifts", "Cash", PermissionModule.Shifts)
            .Defaults("Shift", "Terminal", "Cashier", "OpenedAt", "ClosedAt", "ExpectedCash", "CountedCash", "Variance")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Facts.ShiftsAsync(ctx.From, ctx.To)).ToList())
#else
            .Load(ShiftsAsync)
#endif
            .Int("Shift", "Shift", r => r.Id, StudioAggregate.None)
            .Text("Terminal", "Shift", r => r.Terminal)
            .Text("Cashier", "Shift", r => r.Cashier)
            .Date("Date", "Shift", r => r.OpenedAt)
            .Time("OpenedAt", "Shift", r => r.OpenedAt)
            .Time("ClosedAt", "Shift", r => r.ClosedAt)
            .Code("Status", "Shift", r => r.Status)
            .Qty("Hours", "Shift", r => r.ClosedAt == null ? null : Math.Round((decimal)(r.ClosedAt.Value - r.OpenedAt).TotalHours, 2))
            .Int("Shifts", "Cash", _ => 1)
            .Money("OpeningCash", "Cash", r => r.OpeningCash)
            .Money("ExpectedCash", "Cash", r => r.Expected)
            .Money("CountedCash", "Cash", r => r.Counted)
            .Money("Variance", "Cash", r => r.Counted - r.Expected);
        // Hours stays null while a shift is open and is rounded to two places. A positive Variance
        // means more cash was counted than expected.
        yield return shift.Build();

        // ── Staff ────────────────────────────────────────────────────────────────

        var pay = Src<PayrollRow>.Def("payroll", "Staff", PermissionModule.Payroll)
            .NoPeriod()                              // a salary month is its own period — From/To do not apply
            .Defaults("Month", "Employee", "BasicSalary", "Allowances", "Deductions", "NetSalary", "Status")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.PayrollItems()).Select(i => new PayrollRow(i)).ToList())
#else
            .Load(PayrollAsync)
#endif
            .Text("Month", "Salary", r => r.Month)
            .Text("Employee", "Employee", r => r.Employee)
            .Text("Department", "Employee", r => r.Department)
            .Text("Designation", "Employee", r => r.Designation)
            .Code("Status", "Salary", r => r.Status)
            .Date("PaidDate", "Salary", r => r.PaidDate)
            .Money("BasicSalary", "Salary", r => r.Basic)
            .Money("Allowances", "Salary", r => r.Allowances)
            .Money("Deductions", "Salary", r => r.Deductions)
            .Money("NetSalary", "Salary", r => r.Net)
            .Int("Present", "Attendance", r => r.Present)
            .Int("Absent", "Attendance", r => r.Absent)
            .Int("Leave", "Attendance", r => r.Leave);
        // Payroll loads every item regardless of From and To. Month is a text dimension to filter
        // on.
        yield return pay.Build();

        // ── Audit ────────────────────────────────────────────────────────────────

        // One row per audit entry — who changed what, and when.
        var aud = Src<AuditRow>.Def("audit", "Staff", PermissionModule.Audit)
            .Defaults("DateTime", "User", "Module", "Action", "RecordType", "RecordId")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx =>
            {
                // The audit filter compares full timestamps rather than dates. A To value at
                // midnight therefore ends at the very start of that day.
                var q = ctx.Query.AuditLog()
                    .Where(a => a.CreatedAt >= ctx.From && a.CreatedAt <= ctx.To);
                // Newest entries come first. Only six columns are projected so the query stays
                // narrow.
                var rows = await q.OrderByDescending(a => a.CreatedAt)
                    .Select(a => new { a.CreatedAt, a.Username, a.Module, a.Action, a.RecordType, a.RecordId })
                    .ToListAsync();
                // The rows are built in memory from the narrow projection.
                return rows.Select(r => new AuditRow(r.CreatedAt, r.Username, r.Module, r.Action, r.RecordType, r.RecordId)).ToList();
            })
#else
            .Load(AuditEvents)
#endif
            .Date("Date", "Audit", r => r.Time)
            .Time("DateTime", "Audit", r => r.Time)
            .Text("User", "Audit", r => r.User)
            .Text("Module", "Audit", r => r.Module)
            .Code("Action", "Audit", r => r.Action)
            .Text("RecordType", "Audit", r => r.RecordType)
            .Int("RecordId", "Audit", r => r.RecordId, StudioAggregate.None)
            .Int("Entries", "Audit", _ => 1);
        yield return aud.Build();

        // ── Restaurant ───────────────────────────────────────────────────────────

        // One row per order, with the table, who served it and how long it took.
        var ord = Src<OrderRow>.Def("restaurant.orders", "Restaurant", PermissionModule.Reports)
            .For("Restaurant")
            .Defaults("OpenedAt", "OrderNo", "OrderType", "Table", "Waiter", "Guests", "Value")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.Orders())
                .Where(o => o.OpenedAt >= ctx.From && o.OpenedAt <= ctx.To)
                .Select(o => new OrderRow(o.OpenedAt, o.OrderNumber, o.OrderType.ToString(),
                    o.Status.ToString(), o.TableName, o.SectionName, o.ServedBy,
                    o.GuestCount, o.Lines.Count, o.Total, o.SettledAt)).ToList())
#else
            .Load(OrdersAsync)
#endif
            .Date("Date", "Order", r => r.OpenedAt)
            .Time("OpenedAt", "Order", r => r.OpenedAt)
            .Time("SettledAt", "Order", r => r.SettledAt)
            .Text("OrderNo", "Order", r => r.OrderNo)
            .Code("OrderType", "Order", r => r.Type)
            .Code("Status", "Order", r => r.Status)
            .Text("Table", "Order", r => r.Table)
            .Text("Section", "Order", r => r.Section)
            .Text("Waiter", "Order", r => r.Waiter)
            .Int("Orders", "Amounts", _ => 1)
            .Int("Guests", "Amounts", r => r.Guests)
            .Int("Items", "Amounts", r => r.Items)
            .Money("Value", "Amounts", r => r.Value)
            .Int("Minutes", "Amounts", r => r.SettledAt == null ? null : (int)(r.SettledAt.Value - r.OpenedAt).TotalMinutes, StudioAggregate.Avg)
            .Ratio("PerGuest", "Amounts", StudioFieldKind.Money, "Value", "Guests", 1m,
                r => r.Guests == 0 ? null : r.Value / r.Guests);
        // Minutes is truncated to whole minutes and averaged. It is null until the order settles,
        // so open orders do not drag the average. PerGuest is null for zero guests.
        yield return ord.Build();

        // ── Fuel ─────────────────────────────────────────────────────────────────

        // One row per nozzle reading.
        var nz = Src<NozzleRow>.Def("fuel.nozzleReadings", "PetrolPump", PermissionModule.PetrolPump)
            .For("PetrolPump")
            .Defaults("Date", "Pump", "Nozzle", "Product", "Litres", "Amount")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.NozzleReadings())
                .Where(n => n.OpenedAt >= ctx.From && n.OpenedAt <= ctx.To)
                .Select(n => new NozzleRow(n.OpenedAt, n.Shift.ShiftNo, n.Nozzle.Pump.Name, n.Nozzle.Name,
                    n.Nozzle.FuelProduct.Name, n.OpeningReading, n.ClosingReading, n.RatePerLitre)).ToList())
#else
            .Load(LoadNozzle)
#endif
            .Date("Date", "Reading", r => r.OpenedAt)
            .Time("OpenedAt", "Reading", r => r.OpenedAt)
            .Int("Shift", "Reading", r => r.Shift, StudioAggregate.None)
            .Text("Pump", "Reading", r => r.Pump)
            .Text("Nozzle", "Reading", r => r.Nozzle)
            .Text("Product", "Reading", r => r.Product)
            .Qty("OpeningReading", "Reading", r => r.Opening, StudioAggregate.Min)
            .Qty("ClosingReading", "Reading", r => r.Closing, StudioAggregate.Max)
            .Qty("Litres", "Amounts", r => r.Closing is null ? 0 : r.Closing.Value - r.Opening)
            .Price("Rate", "Amounts", r => r.Rate, StudioAggregate.Avg)
            .Money("Amount", "Amounts", r => r.Closing is null ? 0 : (r.Closing.Value - r.Opening) * r.Rate);
        // An open reading with no closing value counts 0 litres and 0 amount. Readings of 1000
        // then 1250 at rate 2 give 250 litres and 500. Across a group, OpeningReading takes the
        // Min and ClosingReading the Max.
        yield return nz.Build();

        // One row per fuel delivery.
        var dlv = Src<FuelDeliveryRow>.Def("fuel.deliveries", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution")
            .Defaults("Date", "DeliveryNo", "Station", "Product", "Litres", "Amount", "Status")
#if LEGACY_DUPLICATE // another fact layer (ctx.Facts/ctx.Query loaders this model lacks); the named loader builds these rows
            .Load(async ctx => (await ctx.Query.FuelDeliveries())
                .Where(d => d.DeliveryDate >= ctx.From && d.DeliveryDate <= ctx.To)
                .Select(d => new FuelDeliveryRow(d.DeliveryDate, d.DeliveryNumber, d.Trip.TripNumber,
                    d.Trip.TankerNumber, d.Trip.DriverName, d.Trip.Station.Name,
                    d.Lines.Count, d.Lines.Sum(l => l.DeliveredLitres), d.Lines.Sum(l => l.MeterLitres), d.Status.ToString())).ToList())
#else
            .Load(LoadFuelDelivery)
#endif
            .Date("Date", "Delivery", r => r.Date)
            .Time("DateTime", "Delivery", r => r.Date)
            .Text("DeliveryNo", "Delivery", r => r.DeliveryNo)
            .Text("TripNo", "Delivery", r => r.TripNo)
            .Text("Tanker", "Delivery", r => r.Tanker)
            .Text("Driver", "Delivery", r => r.Driver)
            .Text("Station", "Delivery", r => r.Station)
            .Text("Product", "Delivery", r => r.Product)
            .Code("Status", "Delivery", r => r.Status)
            .Qty("Litres", "Amounts", r => r.Litres)
            .Qty("MeterLitres", "Amounts", r => r.Meter)
            .Qty("Variance", "Amounts", r => r.Meter is null ? null : r.Meter - r.Litres)
            .Price("Rate", "Amounts", r => r.Rate, StudioAggregate.Avg)
            .Money("Discount", "Amounts", r => r.Discount)
            .Money("Amount", "Amounts", r => r.Litres * r.Rate - r.Discount)
            .Int("Deliveries", "Amounts", _ => 1);
        // Variance is null when there is no meter reading. Amount is Litres times Rate minus
        // Discount, computed per delivery row.
        yield return dlv.Build();
    }
}
