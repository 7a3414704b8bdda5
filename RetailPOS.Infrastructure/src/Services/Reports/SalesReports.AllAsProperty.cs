/*
 * Builds the sales-group report definitions. The All property yields one ReportDefinition per
 * report, each pairing a column set from ReportContext.Cols with an async row builder, and some
 * also with a delegate that returns a headline text and a formatted amount. Row builders read the
 * date range, cancellation token and Db from the shared ReportContext. They mostly load facts
 * through SaleFactsAsync or ReturnLineFactsAsync and then group and total them in memory.
 * PaymentPartsAsync splits invoices into per-method amounts, and ReturnLineFact is a positional
 * record of return-line fields.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>تقارير المبيعات والعروض والإرجاع.</summary>
internal static partial class SalesReports
{
    /// <summary>
    /// An iterator property, so every enumeration builds new definition objects, and no query runs
    /// until a definition's delegates are invoked.
    /// </summary>
    public static IEnumerable<ReportDefinition> All
    {
        get
        {
            yield return new("daily-sales", "Sales", "Daily sales", "sales", "Sales", "540px 1fr 140px",
                ReportContext.Cols(("date","20ch"),("invoice","18ch"),("customer","22ch"),("user","20ch"),("disc","12ch"),("total","14ch")),
                async ctx =>
                {
                    // Loads the whole ctx.Sales() result first and projects in memory; the values
                    // follow the Cols order, and an invoice without a customer shows "-".
                    var sales = await ctx.Sales().ToListAsync(ctx.Ct);
                    return sales.Select(s => new object[] { s.SaleDate, s.InvoiceNumber!, s.Customer?.Name ?? "-", s.User!.FullName, s.DiscountTotal, s.NetTotal });
                },
                ctx => ($"{ctx.Sales().Count()} invoices", ctx.Fmt(ctx.Sales().Sum(s => s.NetTotal))));

            // Sales are grouped by terminal display text, not by terminal id, so two shifts on one
            // terminal merge into a single row, and so do two terminals that share a name.
            yield return new("sales-by-terminal", "Sales", "Sales by terminal", "sales", "Sales", "480px 1fr 140px",
                ReportContext.Cols(("terminal","28ch"),("count","18ch"),("total","24ch")),
                async ctx =>
                {
                    // Terminal names are resolved with one extra query over the distinct shift ids
                    // rather than one query per sale.
                    var rows = await ctx.SaleFactsAsync();
                    var shiftIds = rows.Select(s => s.ShiftSessionId).Distinct().ToList();
                    var shiftRows = await ctx.Db.ShiftSessions.AsNoTracking()
                        .Where(s => shiftIds.Contains(s.Id))
                        .Select(s => new { s.Id, s.Terminal!.Name, s.Terminal.Code })
                        .ToListAsync(ctx.Ct);
                    // A terminal with a null Name falls back to its Code.
                    var terminals = shiftRows.ToDictionary(s => s.Id, s => s.Name ?? s.Code);
                    // A sale whose shift id is missing from the lookup goes under "-"; groups are
                    // ordered by net total, largest first.
                    return rows.GroupBy(s => terminals.GetValueOrDefault(s.ShiftSessionId) ?? "-").OrderByDescending(g => g.Sum(s => s.Net)).Select(g => new object[] { g.Key, g.Count(), g.Sum(s => s.Net) });
                });

            // "الفاتورة عليها المجموع ولكن النقد هو المعروض والآجل هو المكسور" — يبرز التناقض لمسة بلمسة.
            yield return new("al-boom-waabad", "Sales", "The box and the count — daily cash vs on-account", "sales", "Sales", "540px 1fr 140px",
                ReportContext.Cols(("date","22ch"),("hand","16ch"),("onAccount","16ch"),("total","20ch"),("days","18ch")),
                async ctx =>
                {
                    // The per-day rows combine cash sales, cash transfers, split invoices, card
                    // and transfer sales, and on-account amounts.
                    var facts = await ctx.SaleFactsAsync();
                    // When no split invoice exists, the payments query is skipped and
                    // splitOnAccount stays empty. Otherwise it keeps every non-cash payment part,
                    // including on-account ones, dated from its invoice fact; Single requires
                    // exactly one fact per payment's invoice id.
                    var splitIds = facts.Where(s => s.Mode == PaymentMode.Split).Select(s => s.Id).ToHashSet();
                    // جزء مديونية بتقسيم الدفع، كالبقالة: لا يظهر حيث ما زال في إدارة العملاء.
                    var splitOnAccount = splitIds.Count == 0
                        ? new List<(string, decimal, DateTime)>()
                        : await ctx.Db.SalesInvoicePayments.AsNoTracking()
                            .Where(p => ctx.Sales().Where(s => s.PaymentMode == PaymentMode.Split).Select(s => s.Id).Contains(p.SalesInvoiceId))
                            .Select(p => new { p.SalesInvoiceId, p.Mode, p.Amount })
                            .ToListAsync(ctx.Ct)
                            is { } parts
                        ? parts.Where(p => p.Mode != PaymentMode.Cash).Select(p => (p.Mode.ToString(), p.Amount, facts.Single(s => s.Id == p.SalesInvoiceId).Date)).ToList()
                        : new List<(string, decimal, DateTime)>();

                    // نقل بعد القفل يظلّ في صندوقه: يُعاد إلى يوم فتح الوردية.
                    var cashFlows = await ctx.Db.CashFlows.AsNoTracking()
                        .Where(f => f.Shift!.OpenedAt >= ctx.From && f.Shift!.OpenedAt < ctx.To
                            && (f.Reason!.Contains("نقل نقدي") || f.Reason!.Contains("Cash transfer")))
                        .Select(f => new { f.Shift!.OpenedAt, f.Amount })
                        .ToListAsync(ctx.Ct);
                    // Cash-in joins three sources: the net of cash sales, cash-transfer flows
                    // dated at the shift's opening time, and the cash share of each split invoice.
                    var cashIn = facts.Where(s => s.Mode == PaymentMode.Cash).Select(s => (s.Mode.ToString(), s.Net, s.Date))
                        .Concat(cashFlows.Select(f => ("Cash", f.Amount, f.OpenedAt)))
                        .Concat(facts.Where(s => splitIds.Contains(s.Id)).Select(s =>
                        {
                            // Parts are matched by identical DateTime, not by invoice id, so split
                            // invoices with the same timestamp subtract each other's parts.
                            // Example: net 100 with a 30 card part gives 70 cash; if the parts
                            // exceed the net, the cash share is 0.
                            var used = splitOnAccount.Where(p => p.Item3 == s.Date).Sum(p => p.Item2);
                            return ("Cash", Math.Max(0, s.Net - used), s.Date);
                        }));
                    // Card and bank-transfer sales count their full net here, and the non-cash
                    // split parts are added on top.
                    var opIn = facts.Where(s => s.Mode == PaymentMode.CreditCard).Select(s => (s.Mode.ToString(), s.Net, s.Date))
                        .Concat(facts.Where(s => s.Mode == PaymentMode.BankTransfer).Select(s => (s.Mode.ToString(), s.Net, s.Date)))
                        .Concat(splitOnAccount);
                    // An on-account invoice counts its full net, and any other invoice with a positive
                    // OnAccount adds that amount, so an on-account invoice is counted once.
                    var onAccount = facts.Where(s => s.Mode == PaymentMode.AccountOnly).Select(s => (s.Mode.ToString(), s.Net, s.Date))
                        .Concat(facts.Where(s => s.Mode != PaymentMode.AccountOnly && s.OnAccount > 0).Select(s => (PaymentMode.AccountOnly.ToString(), s.OnAccount, s.Date)));

                    // Days are taken from cash, card, transfer and on-account entries, so a day
                    // with no cash at all still produces a row.
                    return cashIn.Concat(opIn.Select(t => ("Cash", 0m, t.Item3))).Concat(onAccount.Select(t => ("Cash", 0m, t.Item3)))
                        .GroupBy(t => t.Item3.Date).OrderBy(g => g.Key)
                        .Select(g => { var op = opIn.Where(t => t.Item3.Date == g.Key).Sum(t => t.Item2); return ReportContext.Row(new object[] { g.Key, g.Sum(t => t.Item2), op, g.Sum(t => t.Item2) + op, onAccount.Where(t => t.Item3.Date == g.Key).Sum(t => t.Item2) }); });
                })
            { TitleJoins = new() { ("sales_invoice_payments", SplitPaymentMode.TitleJoinUsing) } };

            // Lists trial orders with their age in hours, newest first, plus a headline count.
            yield return new("trial-orders", "Sales", "Trial orders not completed", "sales", "Sales", "620px 1fr 120px",
                ReportContext.Cols(("invoice","18ch"),("at","20ch"),("customer","20ch"),("user","18ch"),("items","10ch"),("total","16ch"),("hours","12ch")),
                async ctx =>
                {
                    // Now is read once so every row's hour count uses the same reference time.
                    var now = ctx.Now;
                    var rows = await ctx.Create(ctx.Db.TrialOrders.AsNoTracking(), o => o.TrialDate, o => new rn<string, DateTime, string, string, int, decimal>(o.InvoiceNumber!, o.TrialDate, o.Customer!.Name, o.User!.FullName, o.Items.Count, o.NetTotal))
                        .OrderByDescending(o => o.At).ToListAsync(ctx.Ct);
                    // Hours are rounded to one decimal with decimal rounding to even. Example:
                    // trial at 10:00 and now at 13:15 gives 3.25, shown as 3.2.
                    return rows.Select(s => ReportContext.Row(new object[] { s.InvoiceNo, s.At, s.Customer, s.User, s.Items, s.NetTotal, Math.Round((decimal)(now - s.At).TotalHours, 1) }));
                },
                ctx => ($"{ctx.CreatedInRange(ctx.Db.TrialOrders.AsNoTracking(), o => o.TrialDate).Count()} orders", ctx.Fmt(ctx.CreatedInRange(ctx.Db.TrialOrders.AsNoTracking(), o => o.TrialDate).To(rn.Words))));

            // Quotations are totalled per month, with counts by status, a conversion rate, and net
            // values.
            yield return new("quotations", "Sales", "Quotations", "sales", "Sales", "480px 1fr 120px",
                ReportContext.Cols(("date","20ch"),("total","20ch"),("lost","20ch"),("rate","12ch"),("lostValue","22ch")),
                async ctx =>
                {
                    // The date filter is half-open: From is included and To is excluded.
                    var rows = await ctx.Db.Quotations.AsNoTracking()
                        .Where(x => x.QuotationDate >= ctx.From && x.QuotationDate < ctx.To)
                        .Select(x => new rq<DateTime, QuotationStatus, decimal>(x.QuotationDate, x.Status, x.NetTotal)).ToListAsync(ctx.Ct);
                    // Each month row holds the key, the count, then the converted, lost and active
                    // counts, the converted percentage, the total net and the converted net.
                    return rows.GroupBy(x => ReportContext.MonthKey(x.QuotationDate)).OrderBy(g => g.Key).Select(g =>
                    {
                        // Converted is counted once and reused for both the count column and the
                        // percentage.
                        var converted = g.Count(x => x.Status == QuotationStatus.Converted);
                        return ReportContext.Row(new object[] { g.Key, g.Count(), converted, g.Count(x => x.Status == QuotationStatus.Lost), g.Count(x => x.Status == QuotationStatus.Active), ReportContext.Pct(converted, g.Count()), g.Sum(x => x.NetTotal), g.Where(x => x.Status == QuotationStatus.Converted).Sum(x => x.NetTotal) });
                    });
                },
                ctx =>
                {
                    // Rows stays a query, so each Count call here runs as a separate database
                    // query.
                    var rows = ctx.CreatedInRange(ctx.Db.Quotations.AsNoTracking(), x => x.QuotationDate);
                    var converted = rows.Count(x => x.Status == QuotationStatus.Converted);
                    return ($"{converted} of {rows.Count()} converted ({ReportContext.Pct(converted, rows.Count())}%)", ctx.Fmt(rows.Lost(x => x.NetTotal)));
                });

            // Ranks products by returned quantity, with sold and returned quantities rounded to
            // three decimals.
            yield return new("returns", "Sales", "Returned items by count", "sales", "Sales", "380px 1fr 140px",
                ReportContext.Cols(("product","28ch"),("sold","14ch"),("returned","14ch"),("amount","18ch")),
                async ctx =>
                {
                    var rows = await ctx.ReturnLineFactsAsync();
                    // Grouping by both ProductId and Name keeps products that share a name in
                    // separate rows; the net amount is left unrounded.
                    return rows.GroupBy(x => new { x.ProductId, x.Name }).OrderByDescending(g => g.Sum(x => x.Qty))
                        .Select(g => ReportContext.Row(new object[] { g.Key.Name, Math.Round(g.Sum(x => x.SoldQty), 3), Math.Round(g.Sum(x => x.Qty), 3), g.Sum(x => x.Net) }));
                },
                ctx => ($"{ctx.CreatedInRange(ctx.Db.SalesReturns.AsNoTracking(), x => x.ReturnDate).Count()} returns", ctx.Fmt(ctx.CreatedInRange(ctx.Db.SalesReturns.AsNoTracking(), x => x.ReturnDate).To(rn.Words))));

            // Finds return lines that repeat the same reason on the same calendar day.
            yield return new("return-reasons", "Sales", "The same question the same day, twice", "sales", "Sales", "500px 1fr 130px",
                ReportContext.Cols(("product","26ch"),("by","20ch"),("reason","24ch"),("salesRef","14ch"),("returnRef","14ch")),
                async ctx =>
                {
                    // Lines are grouped by product, user and sold invoice, then by reason and
                    // date. Only subgroups with a non-null reason and at least two lines emit
                    // rows, one row per line. Name, user and sale reference come from the
                    // subgroup's first line, and the return reference from each line.
                    var rows = await ctx.ReturnLineFactsAsync();
                    // معرّف الحركة لا الاسم: مستخدمان بالاسم نفسه يكسران التجميع بالاسم ويحجبان التكرار.
                    return rows.GroupBy(x => new { x.ProductId, x.UserId, x.SoldInvoiceId })
                        .SelectMany(g => g.GroupBy(x => new { x.Reason, x.Date.Date }).Where(r => r.Key.Reason != null && r.Count() > 1)
                            .SelectMany(r => r.Select(c => ReportContext.Row(new object[] { r.First().Name!, r.First().UserName!, r.Key.Reason!, r.First().SaleRef!, c.Ref! }))));
                });

            // Ranks users by the value of their returns' lines.
            yield return new("returns-by-user", "Sales", "Who returned most", "sales", "Sales", "270px 1fr 130px",
                ReportContext.Cols(("user","22ch"),("returns","16ch"),("amount","22ch")),
                async ctx =>
                {
                    // Loads the in-range returns with user id and name; the output groups these
                    // rows.
                    var returns = await ctx.Db.SalesReturns.AsNoTracking()
                        .Where(x => x.ReturnDate >= ctx.From && x.ReturnDate < ctx.To)
                        .Select(x => new rt<int, int, DateTime, string, decimal, string>(x.Id, x.UserId, x.ReturnDate, x.User!.FullName, x.RefundAmount + x.CreditAmount, x.Reason))
                        .ToListAsync(ctx.Ct);
                    // Three line sources (return items, refund vouchers and credit notes) are each
                    // tied to a return id and mapped through ReportContext.LineRow.
                    var lines = await ctx.LinesForAsync(
                        ctx.Db.SalesReturnItems.AsNoTracking().Where(i => ctx.ReturnIds().Contains(i.SalesReturnId)),
                        ctx.Db.RefundVouchers.AsNoTracking().Where(r => ctx.ReturnIds().Contains(r.SalesReturnId)),
                        ctx.Db.CreditNotes.AsNoTracking().Where(c => ctx.ReturnIds().Contains(c.SalesReturnId)),
                        lx => lx.SalesReturnId, lx => lx.SalesReturnId, lx => lx.SalesReturnId,
                        lx => ReportContext.LineRow(lx.ProductId, lx.Qty, lx.SellingPriceExVat, lx.VatRate, lx.DiscountAmount),
                        lx => ReportContext.LineRow(lx.ProductId, lx.Qty, lx.UnitPriceExVat, lx.VatRate, 0m),
                        lx => ReportContext.LineRow(lx.ProductId, lx.Qty, lx.UnitPriceExVat, lx.VatRate, lx.DiscountAmount));
                    var nets = new Dictionary<int, decimal>();
                    foreach (var l in lines) nets[l.Key] = nets.GetValueOrDefault(l.Key) + l.Qty * l.Rate;
                    // A return with no lines adds 0; rows are ordered by their last column, the
                    // amount, largest first.
                    return returns.GroupBy(x => new { x.UserId, x.User }).Select(g => ReportContext.Row(new object[] { g.Key.User, g.Count(), g.Sum(x => nets.GetValueOrDefault(x.Id)) }))
                        .OrderByDescending(r => r[^1]);
                });
        }
    }

    /// <summary>يوزّع كل فاتورة على طرق دفعها: المقسّمة من دفعاتها، والباقي من المحفوظ والآجل.</summary>
    private static async Task<List<(string, decimal, DateTime)>> PaymentPartsAsync(ReportContext ctx)
    {
        // Split invoices take their amounts from recorded payments; every other invoice takes its
        // amounts from its fact fields.
        var facts = await ctx.SaleFactsAsync();
        var splitIds = facts.Where(s => s.Mode == PaymentMode.Split).Select(s => s.Id).ToHashSet();
        var parts = new List<(string, decimal, DateTime)>();
        // The payments query runs only when at least one split invoice exists.
        if (splitIds.Count > 0)
        {
            // Left as an unexecuted query, so EF Core can translate the Contains into a subquery
            // in the payments query.
            var splitSaleIds = ctx.Sales().Where(s => s.PaymentMode == PaymentMode.Split).Select(s => s.Id);
            var payments = await ctx.Db.SalesInvoicePayments.AsNoTracking()
                .Where(p => splitSaleIds.Contains(p.SalesInvoiceId))
                .Select(p => new rs<int, PaymentMode, decimal>(p.SalesInvoiceId, p.Mode, p.Amount))
                .ToListAsync(ctx.Ct);
            // ToDictionary throws on a duplicate fact id, and the indexer below throws if a
            // payment's invoice is not among the facts.
            var byId = facts.ToDictionary(s => s.Id);
            foreach (var p in payments)
            {
                var sale = byId[p.SalesInvoiceId];
                // The cash part is net of change given. Example: 50 paid in cash with 5 change
                // records 45.
                var amount = p.Mode == PaymentMode.Cash ? p.Amount - sale.Change : p.Amount;
                parts.Add((p.Mode.ToString(), amount, sale.Date));
            }
            // Split invoices with a positive OnAccount add that amount as a separate on-account
            // part.
            foreach (var s in facts.Where(s => splitIds.Contains(s.Id) && s.OnAccount > 0))
                parts.Add((PaymentMode.AccountOnly.ToString(), s.OnAccount, s.Date));
        }
        foreach (var s in facts.Where(s => !splitIds.Contains(s.Id)))
        {
            // An on-account invoice contributes its whole net as a single part.
            if (s.Mode == PaymentMode.AccountOnly)
            {
                parts.Add((PaymentMode.AccountOnly.ToString(), s.Net, s.Date));
                continue;
            }
            // The kept amount is capped at the net. Example: net 80 with 100 kept records 80; a
            // kept amount of zero or less adds no part.
            var kept = Math.Min(s.Kept, s.Net);
            if (kept > 0) parts.Add((s.Mode.ToString(), kept, s.Date));
            if (s.OnAccount > 0) parts.Add((PaymentMode.AccountOnly.ToString(), s.OnAccount, s.Date));
        }
        return parts;
    }

    /// <summary>
    /// A positional record, so two instances are equal when every field matches.
    /// </summary>
    private record ReturnLineFact(int Id, int SalesReturnId, int ProductId, string Ref, DateTime Date, string Name, string UserName, int UserId, string? Reason, string SaleRef, int SoldInvoiceId, decimal SoldQty, decimal Qty, decimal Net);
}
