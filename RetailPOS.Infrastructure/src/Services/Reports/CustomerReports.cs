/*
 * Builds the twelve customer reports as definitions under the "Customers" group, each paired with
 * an async row builder that reads through a ReportContext and returns shaped rows. All is an
 * iterator, so each definition is created only when the caller enumerates it. Most builders start
 * from the Customers snapshot, which is ordered by name. They join it with per-customer movement
 * figures, whose Opening value serves as the balance, or with sale facts grouped by customer id.
 * IsWalkIn is the shared rule that keeps the pooled walk-in account out of the per-customer
 * rankings, the inactive list and the new-customer list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports
{
    /// <summary>
    /// Customer-analysis reports. Headline balances come from the opening-balance
    /// figures that ReportContext computes per customer.
    /// </summary>
    internal static class CustomerReports
    {
        /// <summary>
        /// Group label passed to every definition; most reports are gated by View, but the payment
        /// reports and the loyalty report use their own permission modules.
        /// </summary>
        private const string G = "Customers";
        private const PermissionModule View = PermissionModule.Customers;

        /// <summary>
        /// Flat, read-only copy of a customer row with the group reduced to its name, or null when
        /// the customer has no group.
        /// </summary>
        private sealed record CustomerInfo(int Id, string Code, string Name, string Phone,
            string City, decimal CreditLimit, int LoyaltyPoints, decimal DiscountPct,
            bool IsActive, CustomerAccountType Type, string? Group);

        /// <summary>
        /// Walk-in buyers share one row, so any per-customer report must leave them out.
        /// A walk-in is any customer whose name starts with "Walk".
        /// </summary>
        internal static bool IsWalkIn(string name) =>
            name.StartsWith("Walk", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Loads every customer untracked, then sorts by name in memory after materialising, so the
        /// order follows .NET string comparison rather than database collation.
        /// </summary>
        private static async Task<List<CustomerInfo>> Customers(ReportContext ctx)
        {
            // The explicit null test on CustomerGroup yields a null group name instead of
            // requiring a join that would drop ungrouped customers.
            var rows = await ctx.Db.Customers.AsNoTracking()
                .Select(c => new CustomerInfo(c.Id, c.Code, c.Name, c.Phone, c.City,
                    c.CreditLimit, c.LoyaltyPoints, c.DiscountPct, c.IsActive,
                    c.Type, c.CustomerGroup == null ? null : c.CustomerGroup.Name))
                .ToListAsync(ctx.Ct);
            return rows.OrderBy(c => c.Name).ToList();
        }

        public static IEnumerable<ReportDefinition> All()
        {
            // 1 - The headline: what is every customer owed. Balance here is the same
            // opening-balance figure the customer ledger opens with.
            yield return R.Def("cus.balances", G, View).F(ReportFilterKind.Status)
                .Cols(C.Text("Code"), C.Text("Customer"), C.Text("Phone"), C.Text("City"),
                    C.Money("CreditLimit", false), C.Money("Balance"), C.Money("OverLimit"))
                .Rows(async ctx =>
                {
                    // The window opens and closes at the same instant, AsOfEnd, and only its
                    // Opening figure is read, so the balance is taken as of that point.
                    var moves = await ctx.CustomerMovementsAsync(ctx.AsOfEnd, ctx.AsOfEnd);
                    // Zero balances are dropped and negative balances are kept, sorting last.
                    // OverLimit is the excess only when a limit is set: a limit of 5000 and a
                    // balance of 6200 give 1200, while a limit of 0 always gives 0.
                    return (await Customers(ctx))
                        .Select(c => new { c, bal = moves[c.Id].Opening })
                        .Where(x => x.bal != 0)
                        .OrderByDescending(x => x.bal)
                        .Select(x => ReportContext.Row(x.c.Code, x.c.Name, x.c.Phone, x.c.City,
                            x.c.CreditLimit, x.bal,
                            x.c.CreditLimit > 0 && x.bal > x.c.CreditLimit ? x.bal - x.c.CreditLimit : 0m));
                });

            // 2 - Only the over-limit ones, with how far past the line each one is.
            yield return R.Def("cus.overLimit", G, View)
                .Cols(C.Text("Customer"), C.Text("Phone"), C.Money("CreditLimit", false), C.Money("Balance"),
                    C.Money("OverLimit"), C.Pct("UsedPct"))
                .Rows(async ctx =>
                {
                    // The balance is measured at tomorrow's date rather than the report's as-of
                    // date, so this list ignores any date filter.
                    var moves = await ctx.CustomerMovementsAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1));
                    // Customers without a positive limit are skipped first, which also keeps Pct
                    // from dividing by a zero limit. Rows are ordered by the amount over the
                    // limit, and UsedPct is the balance relative to the limit as ReportContext.Pct
                    // computes it.
                    return (await Customers(ctx)).Where(c => c.CreditLimit > 0)
                        .Select(c => new { c, bal = moves[c.Id].Opening })
                        .Where(x => x.bal > x.c.CreditLimit)
                        .OrderByDescending(x => x.bal - x.c.CreditLimit)
                        .Select(x => ReportContext.Row(x.c.Name, x.c.Phone, x.c.CreditLimit, x.bal,
                            x.bal - x.c.CreditLimit, ReportContext.Pct(x.bal, x.c.CreditLimit)));
                });

            // 3 - One customer's account for the period: what they owed going in, what they
            // bought, what they paid, what they were credited, and what they owe coming out.
            yield return R.Def("cus.activity", G, View)
                .F(ReportFilterKind.DateRange, ReportFilterKind.Customer)
                .Cols(C.Text("Customer"), C.Money("Opening"), C.Money("Sales"), C.Money("PaidAtSale"),
                    C.Money("Payments"), C.Money("Returns"), C.Money("Closing"))
                .Rows(async ctx =>
                {
                    // Movements cover From to To, so each customer's Opening, Sales, Payments,
                    // Returns and Closing describe that period.
                    var moves = await ctx.CustomerMovementsAsync(ctx.From, ctx.To);
                    // A null CustomerId filter keeps every customer. A customer is dropped when
                    // Opening, Sales, Payments and Returns are all zero.
                    return (await Customers(ctx))
                        .Where(c => ctx.P.CustomerId == null || c.Id == ctx.P.CustomerId)
                        .Select(c => new { c, m = moves[c.Id] })
                        .Where(x => x.m.Opening != 0 || x.m.Sales != 0 || x.m.Payments != 0 || x.m.Returns != 0)
                        .Select(x => ReportContext.Row(x.c.Name, x.m.Opening, x.m.Sales, x.m.PaidAtSale,
                            x.m.Payments, x.m.Returns, x.m.Closing));
                });

            // 4 - Money that came in against customer accounts, by mode.
            yield return R.Def("cus.payments", G, PermissionModule.CustomerPayments)
                .F(ReportFilterKind.DateRange, ReportFilterKind.Customer, ReportFilterKind.PaymentMode)
                .Cols(C.Text("ReceiptNo"), C.Date("Date"), C.Text("Customer"), C.Code("PaymentMode"),
                    C.Text("Reference"), C.Text("SlipNo"), C.Money("Amount"))
                .Rows(async ctx =>
                {
                    // The date range is half-open, [From, To), which is the same convention the
                    // other period reports use.
                    var q = ctx.Db.CustomerPayments.AsNoTracking()
                        .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To);
                    if (ctx.P.CustomerId != null) q = q.Where(p => p.CustomerId == ctx.P.CustomerId);
                    if (ctx.PaymentModeFilter != null)
                    {
                        // The mode is copied into a local so the query captures a plain enum value
                        // instead of reading the nullable inside the expression.
                        var m = ctx.PaymentModeFilter.Value;
                        q = q.Where(p => p.PaymentMode == m);
                    }
                    // Only the listed columns are fetched, including the customer name through the
                    // navigation. Rows are then sorted by payment date in memory, and the mode is
                    // rendered with ToString.
                    return (await q.Select(p => new
                        {
                            p.ReceiptNo, p.PaymentDate, Customer = p.Customer.Name,
                            p.PaymentMode, p.Reference, p.SlipNo, p.Amount
                        }).ToListAsync(ctx.Ct))
                        .OrderBy(p => p.PaymentDate)
                        .Select(p => ReportContext.Row(p.ReceiptNo, p.PaymentDate, p.Customer,
                            p.PaymentMode.ToString(), p.Reference, p.SlipNo, p.Amount));
                });

            // 5 - Customer money received in the period, totalled by payment mode.
            yield return R.Def("cus.paymentsByMode", G, PermissionModule.CustomerPayments).F(ReportFilterKind.DateRange)
                .Cols(C.Code("PaymentMode"), C.Int("Receipts"), C.Money("Amount"), C.Pct("Share"))
                .Rows(async ctx =>
                {
                    // Fetches only the mode and amount of each payment in the period. The total
                    // spans all modes, so the shares add up to the whole: with 300 in cash and 700
                    // by card the total is 1000, and each share is Pct of its amount against 1000.
                    var pays = await ctx.Db.CustomerPayments.AsNoTracking()
                        .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To)
                        .Select(p => new { p.PaymentMode, p.Amount }).ToListAsync(ctx.Ct);
                    var total = pays.Sum(r => r.Amount);
                    // There is no explicit sort, so groups come out in the order in which each
                    // mode first appears in the fetched list.
                    return pays.GroupBy(r => r.PaymentMode)
                        .Select(g => ReportContext.Row(g.Key.ToString(), g.Count(), g.Sum(r => r.Amount),
                            ReportContext.Pct(g.Sum(r => r.Amount), total)));
                });

            // 6 - Best customers by net sales over the period. Walk-ins are left out - they
            // are all one account, so as a single "customer" the row would dwarf the rest.
            yield return R.Def("cus.top", G, View).F(ReportFilterKind.DateRange, ReportFilterKind.TopN)
                .Cols(C.Int("Rank", total: false), C.Text("Customer"), C.Int("Invoices"), C.Money("Net"),
                    C.Pct("Share"), C.Date("LastPurchase"))
                .Rows(async ctx =>
                {
                    // Walk-in sales are removed before the total is taken, so Share is each
                    // customer's part of non-walk-in sales only.
                    var billed = (await ctx.SaleFactsAsync()).Where(s => !IsWalkIn(s.Customer)).ToList();
                    var total = billed.Sum(s => s.Net);
                    // Facts are grouped by CustomerId, and the displayed name comes from the first
                    // fact in the group. Rank is the 1-based position after ordering by net and
                    // taking the top N.
                    return billed.GroupBy(s => s.CustomerId).Select(g => new
                        {
                            Customer = g.First().Customer, Count = g.Count(), Net = g.Sum(s => s.Net),
                            Last = g.Max(s => s.Date)
                        })
                        .OrderByDescending(x => x.Net).Take(ctx.P.TopN)
                        .Select((x, i) => ReportContext.Row(i + 1, x.Customer, x.Count, x.Net,
                            ReportContext.Pct(x.Net, total), x.Last));
                });

            // 7 - Past customers - on the books, no sale for the cutoff. Walk-ins excluded:
            // their "last sale" is just the newest anonymous one.
            yield return R.Def("cus.inactive", G, View).F(ReportFilterKind.Days)
                .DefaultDays(60)
                .Cols(C.Text("Customer"), C.Text("Phone"), C.Date("LastPurchase"), C.Int("DaysSince", false),
                    C.Int("Invoices"), C.Money("LifetimeSales"), C.Money("Balance"))
                .Rows(async ctx =>
                {
                    // Reads every completed invoice ever issued, not just a period, because the
                    // last purchase, the invoice count and the lifetime sales all need full
                    // history.
                    var sales = await ctx.Db.SalesInvoices.AsNoTracking()
                        .Where(s => s.Status == SalesInvoiceStatus.Completed)
                        .Select(s => new { s.CustomerId, s.InvoiceDate, s.NetTotal }).ToListAsync(ctx.Ct);
                    // The cutoff is today minus Days, with a default of 60. A customer qualifies
                    // only if their latest completed invoice falls strictly before it.
                    var cutoff = DateTime.Today.AddDays(-ctx.P.Days);
                    // Balance is taken at tomorrow's date, the same way as in the over-limit
                    // report.
                    var moves = await ctx.CustomerMovementsAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1));
                    var salesByCustomer = sales.ToLookup(s => s.CustomerId);
                    // Keeps active, non-walk-in customers who have at least one sale, so a
                    // customer who never bought anything does not appear. DaysSince counts whole
                    // days from the last invoice's date to today.
                    return (await Customers(ctx))
                        .Where(c => c.IsActive && !IsWalkIn(c.Name) && salesByCustomer[c.Id].Any()
                            && salesByCustomer[c.Id].Max(s => s.InvoiceDate) < cutoff)
                        .Select(c => new { c, last = salesByCustomer[c.Id].Max(s => s.InvoiceDate),
                            count = salesByCustomer[c.Id].Count(), total = salesByCustomer[c.Id].Sum(s => s.NetTotal) })
                        .OrderByDescending(x => x.total)
                        .Select(x => ReportContext.Row(x.c.Name, x.c.Phone, x.last,
                            (DateTime.Today - x.last.Date).Days, x.count, x.total, moves[x.c.Id].Opening));
                });

            // 8 - Made their first purchase in the period. "First" means across all history,
            // not just this period.
            yield return R.Def("cus.new", G, View).F(ReportFilterKind.DateRange)
                .Cols(C.Text("Customer"), C.Text("Phone"), C.Date("FirstPurchase"), C.Int("Invoices"), C.Money("Net"))
                .Rows(async ctx =>
                {
                    // Every completed invoice is read so that each customer's first purchase is
                    // their minimum invoice date across all history.
                    var sales = await ctx.Db.SalesInvoices.AsNoTracking()
                        .Where(s => s.Status == SalesInvoiceStatus.Completed)
                        .Select(s => new { s.CustomerId, s.InvoiceDate }).ToListAsync(ctx.Ct);
                    var first = sales.GroupBy(s => s.CustomerId)
                        .ToDictionary(g => g.Key, g => g.Min(s => s.InvoiceDate));
                    // The Invoices and Net columns come from the sale facts, not from the
                    // full-history list used to find the first purchase.
                    var salesByCustomer = (await ctx.SaleFactsAsync()).ToLookup(s => s.CustomerId);
                    // A customer is listed when their first purchase falls in [From, To).
                    // Customers with no completed invoice fail the TryGetValue test.
                    return (await Customers(ctx))
                        .Where(c => !IsWalkIn(c.Name) && first.TryGetValue(c.Id, out var f)
                            && f >= ctx.From && f < ctx.To)
                        .Select(c => ReportContext.Row(c.Name, c.Phone, first[c.Id],
                            salesByCustomer[c.Id].Count(), salesByCustomer[c.Id].Sum(s => s.Net)));
                });

            // 9 - Loyalty and entitlement, from the Customer row.
            yield return R.Def("cus.loyalty", G, PermissionModule.CustomerLoyalty)
                .Cols(C.Text("Code"), C.Text("Customer"), C.Text("Phone"), C.Int("LoyaltyPoints"), C.Pct("DiscountPct"))
                .Rows(async ctx => (await Customers(ctx))
                    .Where(c => c.LoyaltyPoints != 0 || c.DiscountPct != 0)
                    .OrderByDescending(c => c.LoyaltyPoints)
                    .Select(c => ReportContext.Row(c.Code, c.Name, c.Phone, c.LoyaltyPoints, c.DiscountPct)));

            // 10 - The follow-up list - recovery activities whose follow-up date falls in the period.
            yield return R.Def("cus.recovery", G, View).F(ReportFilterKind.DateRange)
                .Cols(C.Date("FollowUpDate"), C.Text("Customer"), C.Text("Phone"), C.Code("Activity"),
                    C.Text("Notes"), C.Money("Balance"))
                .Rows(async ctx =>
                {
                    // This is the same tomorrow-dated balance lookup used by the over-limit and
                    // inactive reports.
                    var moves = await ctx.CustomerMovementsAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1));
                    // Activities that have a follow-up date are filtered by From and To. Those
                    // without one fall back to CreatedAt, compared with the UTC bounds, which
                    // treats CreatedAt as UTC.
                    var acts = await ctx.Db.RecoveryActivities.AsNoTracking()
                        .Where(r => (r.FollowUpDate != null && r.FollowUpDate >= ctx.From && r.FollowUpDate < ctx.To)
                            || (r.FollowUpDate == null && r.CreatedAt >= ctx.FromUtc && r.CreatedAt < ctx.ToUtc))
                        .Select(r => new { r.FollowUpDate, r.CreatedAt, r.CustomerId,
                            Customer = r.Customer.Name, r.Customer.Phone, r.ActivityType, r.Notes })
                        .ToListAsync(ctx.Ct);
                    // CreatedAt is converted to local time for both sorting and display so it
                    // lines up with follow-up dates. A customer with no movement entry shows a
                    // balance of 0.
                    return acts.OrderBy(r => r.FollowUpDate ?? r.CreatedAt.ToLocalTime())
                        .Select(r => ReportContext.Row(r.FollowUpDate ?? r.CreatedAt.ToLocalTime(),
                            r.Customer, r.Phone, r.ActivityType.ToString(), r.Notes,
                            moves.TryGetValue(r.CustomerId, out var m) ? m.Opening : 0m));
                });

            // 11 - Sales in the period by the customer's city. City is free text on the Customer row.
            yield return R.Def("cus.byCity", G, View).F(ReportFilterKind.DateRange)
                .Cols(C.Text("City"), C.Int("Customers"), C.Int("Invoices"), C.Money("Net"), C.Pct("Share"))
                .Rows(async ctx =>
                {
                    // Blank cities become "-", and the rest are trimmed so surrounding spaces do
                    // not split one city into two groups. Differences in letter case still do.
                    var cities = (await Customers(ctx)).ToDictionary(c => c.Id,
                        c => string.IsNullOrWhiteSpace(c.City) ? "-" : c.City!.Trim());
                    var sales = await ctx.SaleFactsAsync();
                    var total = sales.Sum(s => s.Net);
                    // Sales whose customer is missing from the dictionary fall into the "-" group.
                    // The Customers column counts distinct customer ids within each city.
                    return sales.GroupBy(s => cities.GetValueOrDefault(s.CustomerId) ?? "-")
                        .OrderByDescending(g => g.Sum(s => s.Net))
                        .Select(g => ReportContext.Row(g.Key, g.Select(s => s.CustomerId).Distinct().Count(),
                            g.Count(), g.Sum(s => s.Net), ReportContext.Pct(g.Sum(s => s.Net), total)));
                });

            // 12 - Same question, by the customer's account type and group.
            yield return R.Def("cus.byType", G, View).F(ReportFilterKind.DateRange)
                .Cols(C.Code("CustomerType"), C.Text("Group"), C.Int("Customers"), C.Int("Invoices"), C.Money("Net"), C.Pct("Share"))
                .Rows(async ctx =>
                {
                    // Customer info is keyed by id so each sale can be labelled with its account
                    // type and group.
                    var info = (await Customers(ctx)).ToDictionary(c => c.Id);
                    var sales = await ctx.SaleFactsAsync();
                    var total = sales.Sum(s => s.Net);
                    // The grouping key is a (type, group) tuple: a customer without a group gets
                    // "-" as the group, and an unknown customer id gets ("-", "-").
                    return sales.GroupBy(s => info.TryGetValue(s.CustomerId, out var c)
                                ? (c.Type.ToString(), (string?)(c.Group ?? "-")) : ("-", (string?)"-"))
                        .OrderByDescending(g => g.Sum(s => s.Net))
                        .Select(g => ReportContext.Row(g.Key.Item1, g.Key.Item2,
                            g.Select(s => s.CustomerId).Distinct().Count(), g.Count(), g.Sum(s => s.Net),
                            ReportContext.Pct(g.Sum(s => s.Net), total)));
                });
        }
    }
}
