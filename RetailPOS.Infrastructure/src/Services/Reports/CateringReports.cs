/*
 * Builds the catering report definitions one at a time as the caller enumerates them. Each
 * definition pairs a column layout with an async row builder that reads the ReportContext's
 * database, From/To window and cancellation token. Some builders go through a CateringService and
 * pass it To minus one day as the end date. The rest query the EF Core sets directly, with From
 * inclusive and To exclusive. Each query is loaded into memory before rows are grouped, filtered
 * and sorted, and several sorts cast row cells back to decimal by index, so those indexes must
 * track the column order.
 */
namespace RetailPOS.Infrastructure.Services.Reports;

using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

/// <summary>
/// The catering events register: what is coming up, what is owed, which events made money, what the ingredients
/// cost, what went out on hire and what came back broken, and who was paid. Profitability reuses
/// <see cref="CateringService.GetProfitAsync"/> for each event.
/// </summary>
internal static class CateringReports
{
    /// <summary>
    /// Group name, passed both to R.Def and to For on every definition below.
    /// </summary>
    private const string G = "Catering";
    private const PermissionModule View = PermissionModule.CateringEvents;

    /// <summary>
    /// Creates a new service for each row run over ctx.Db, with null for its six other constructor
    /// arguments; only GetEventsAsync and GetProfitAsync are called on it here.
    /// </summary>
    private static CateringService Service(ReportContext ctx) => new(ctx.Db, null, null, null, null, null, null);

    /// <summary>
    /// An iterator: each yield hands back one definition, and nothing is built until the caller
    /// enumerates.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        // The service is given ctx.To.AddDays(-1) as its end, unlike the direct queries below,
        // which compare with < ctx.To. Any event the "Open" filter returns with status Completed
        // is still dropped here.
        yield return R.Def("catering.upcoming", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Date("Date"), C.Text("Time"), C.Code("EventNo"), C.Text("Event"), C.Text("Client"), C.Text("Phone"),
            C.Text("Venue"), C.Int("Guests", true), C.Text("Status"), C.Money("Total", true), C.Money("Paid", true), C.Money("Due", true))
            .Rows(async ctx => (await Service(ctx).GetEventsAsync(ctx.From, ctx.To.AddDays(-1), "Open", null, ctx.Ct))
                .Where(e => e.Status != "Completed")
                .Select(e => ReportContext.Row(e.EventDate, e.StartTime.ToString("HH:mm"), e.EventNo, e.Title,
                    e.CustomerName, e.CustomerPhone, e.VenueName, e.Guests, e.Status, e.Total, e.Paid, e.Due)));

        // Keeps only events with money still owed, excluding inquiries, largest Due first.
        // DaysSinceEvent is measured from today, not from the window, and is clamped at 0, so an
        // event three days ahead gives -3, shown as 0.
        yield return R.Def("catering.pendingPayments", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Date("Date"), C.Code("EventNo"), C.Text("Event"), C.Text("Client"), C.Text("Phone"), C.Text("Status"),
            C.Money("Total", true), C.Money("Paid", true), C.Money("Due", true), C.Int("DaysSinceEvent", false))
            .Rows(async ctx => (await Service(ctx).GetEventsAsync(ctx.From, ctx.To.AddDays(-1), "All", null, ctx.Ct))
                .Where(e => e.Due > 0 && e.Status != "Inquiry")
                .OrderByDescending(e => e.Due)
                .Select(e => ReportContext.Row(e.EventDate, e.EventNo, e.Title, e.CustomerName, e.CustomerPhone, e.Status,
                    e.Total, e.Paid, e.Due, Math.Max(0, (DateTime.Today - e.EventDate.Date).Days))));

        yield return R.Def("catering.profitability", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Date("Date"), C.Code("EventNo"), C.Text("Event"), C.Int("Guests", true), C.Money("Income", true),
            C.Money("Ingredients", true), C.Money("StaffWages", true), C.Money("VendorsTransport", true), C.Money("BreakageLoss", true),
            C.Money("Profit", true), C.Pct("MarginPct"), C.Money("ProfitPerGuest", false))
            .Rows(async ctx =>
            {
                var svc = Service(ctx);
                // Inquiry, Cancelled and any other status outside these four are left out.
                var events = (await svc.GetEventsAsync(ctx.From, ctx.To.AddDays(-1), "All", null, ctx.Ct))
                    .Where(e => e.Status is "Completed" or "Settled" or "InPreparation" or "Confirmed").ToList();
                var rows = new List<object[]>();
                // Profits are awaited one after another on the same service, so only one query
                // runs on ctx.Db at a time. Guests here come from the profit result, not from the
                // event list.
                foreach (var e in events)
                {
                    // One profit computation per event.
                    var p = await svc.GetProfitAsync(e.Id, ctx.Ct);
                    rows.Add(ReportContext.Row(e.EventDate, e.EventNo, e.Title, p.Guests, p.Income, p.IngredientCost,
                        p.StaffCost, p.VendorCost, p.BreakageLoss, p.Profit, p.MarginPct, p.ProfitPerGuest));
                }
                return rows;
            });

        // Ingredient usage, summed over every issue that fell in the window.
        yield return R.Def("catering.ingredientUsage", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Code("Code"), C.Text("Ingredient"), C.Text("Unit"), C.Qty("QtyUsed", true), C.Money("Cost", true), C.Int("Events", true))
            .Rows(async ctx =>
            {
                // Issues are filtered by when they were issued, not by event date, so stock issued
                // in this window counts here even if its event falls in another. Unit falls back
                // to an empty string when the product has no base unit.
                var issues = await ctx.Db.CateringIngredientIssues.AsNoTracking()
                    .Where(i => i.IssuedAt >= ctx.From && i.IssuedAt < ctx.To)
                    .Select(i => new
                    {
                        i.ProductId, Code = i.Product.Code, Name = i.Product.Name,
                        Unit = i.Product.BaseUnit != null ? i.Product.BaseUnit.Name : "",
                        i.Quantity, i.UnitCost, i.EventId
                    })
                    .ToListAsync(ctx.Ct);
                // Cost is the sum of Quantity × UnitCost, rounded to 2 places; for example 3 ×
                // 2.50 + 2 × 2.75 gives 13.00. Events counts distinct event ids, and rows sort by
                // Cost at index 4.
                return issues.GroupBy(r => new { r.ProductId, r.Code, r.Name, r.Unit })
                    .Select(g => ReportContext.Row(g.Key.Code, g.Key.Name, g.Key.Unit, g.Sum(x => x.Quantity),
                        Math.Round(g.Sum(x => x.Quantity * x.UnitCost), 2), g.Select(x => x.EventId).Distinct().Count()))
                    .OrderByDescending(r => (decimal)r[4]);
            });

        // Wages owed and paid, per person, over the window's events.
        yield return R.Def("catering.staffWages", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Text("Staff"), C.Text("Role"), C.Int("Events", true), C.Money("Wages", true), C.Money("PaidWages", true), C.Money("Unpaid", true))
            .Rows(async ctx =>
            {
                // An assignment counts as paid once WagePaymentId is set. Cancelled events are
                // excluded by the event's date and status, not by payment state.
                var rows = await ctx.Db.CateringEventStaff.AsNoTracking()
                    .Where(a => a.Event.EventDate >= ctx.From && a.Event.EventDate < ctx.To
                                && a.Event.Status != CateringEventStatus.Cancelled)
                    .Select(a => new { a.StaffId, Name = a.Staff.Name, Role = a.Staff.Role, a.EventId, a.Wage, Paid = a.WagePaymentId != null })
                    .ToListAsync(ctx.Ct);
                // Each assignment lands in exactly one of PaidWages or Unpaid, so those two always
                // add up to Wages: 500 paid plus 300 unpaid gives 800. Rows sort by Wages at index
                // 3.
                return rows.GroupBy(r => new { r.StaffId, r.Name, r.Role })
                    .Select(g => ReportContext.Row(g.Key.Name, g.Key.Role, g.Select(x => x.EventId).Distinct().Count(),
                        g.Sum(x => x.Wage), g.Where(x => x.Paid).Sum(x => x.Wage), g.Where(x => !x.Paid).Sum(x => x.Wage)))
                    .OrderByDescending(r => (decimal)r[3]);
            });

        // The hire register — total issued, what broke, what went missing, what hasn't been counted back yet,
        // and what the client was charged. A plate that is neither back nor lost is the number to watch.
        yield return R.Def("catering.itemHire", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Code("Code"), C.Text("Item"), C.Text("Category"), C.Qty("Owned", false), C.Qty("Sent", true), C.Qty("Broken", true),
            C.Qty("Missing", true), C.Qty("NotBackYet", true), C.Money("ChargedToClients", true), C.Money("Loss", true))
            .Rows(async ctx =>
            {
                // Hire issues are selected by the event's date, not by when items went out.
                var issues = await ctx.Db.CateringItemIssues.AsNoTracking()
                    .Where(i => i.Event.EventDate >= ctx.From && i.Event.EventDate < ctx.To)
                    .Select(i => new { i.ItemId, i.Issued, i.Returned, i.Broken, i.Missing, i.ChargeToClient, i.ChargePerPiece })
                    .ToListAsync(ctx.Ct);
                // All hire items are loaded, and the filter after the projection drops the ones
                // with nothing to report.
                var items = await ctx.Db.CateringHireItems.AsNoTracking().ToListAsync(ctx.Ct);
                return items.Select(it =>
                {
                    var mine = issues.Where(i => i.ItemId == it.Id).ToList();
                    // NotBackYet is Issued − Returned − Broken − Missing; 100 sent, 90 back, 4
                    // broken and 2 missing leaves 4. Broken plus missing pieces go either to
                    // ChargedToClients at the issue's ChargePerPiece or, when not charged, to Loss
                    // at the item's ReplacementCost, never to both.
                    return ReportContext.Row(it.Code, it.Name, it.Category, it.OwnedQty,
                        mine.Sum(i => i.Issued), mine.Sum(i => i.Broken), mine.Sum(i => i.Missing),
                        mine.Sum(i => i.Issued - i.Returned - i.Broken - i.Missing),
                        mine.Where(i => i.ChargeToClient).Sum(i => (i.Broken + i.Missing) * i.ChargePerPiece),
                        mine.Where(i => !i.ChargeToClient).Sum(i => (i.Broken + i.Missing) * it.ReplacementCost));
                }).Where(r => (decimal)r[4] > 0 || (decimal)r[7] > 0).OrderByDescending(r => (decimal)r[4]);
            });

        yield return R.Def("catering.byType", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Text("EventType"), C.Int("Events", true), C.Int("Guests", true), C.Money("Total", true), C.Money("AvgPerGuest", false), C.Int("Cancelled", true))
            .Rows(async ctx =>
            {
                // Cancelled events are kept in this list so that each type can report how many
                // were cancelled.
                var events = (await Service(ctx).GetEventsAsync(ctx.From, ctx.To.AddDays(-1), "All", null, ctx.Ct)).ToList();
                return events.GroupBy(e => e.EventType)
                    .Select(g =>
                    {
                        // Events, guests, total and the per-guest figure count only the events
                        // that were not cancelled. Div is given that total and guest count, e.g.
                        // 30,000 over 150 guests. The last cell is everything else in the group.
                        var live = g.Where(e => e.Status != "Cancelled").ToList();
                        return ReportContext.Row(g.Key, live.Count, live.Sum(e => e.Guests), live.Sum(e => e.Total),
                            ReportContext.Div(live.Sum(e => e.Total), live.Sum(e => e.Guests)),
                            g.Count() - live.Count);
                    })
                    .OrderByDescending(r => (decimal)r[3]);
            });

        yield return R.Def("catering.byMonth", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Text("Month"), C.Int("Events", true), C.Int("Guests", true), C.Money("Total", true), C.Money("Received", true))
            .Rows(async ctx =>
            {
                var events = (await Service(ctx).GetEventsAsync(ctx.From, ctx.To.AddDays(-1), "All", null, ctx.Ct))
                    .Where(e => e.Status != "Cancelled").ToList();
                // Payments are windowed by PaidAt, independently of the events, so money received
                // this period for a later event still counts.
                var pays = await ctx.Db.CateringPayments.AsNoTracking()
                    .Where(p => p.PaidAt >= ctx.From && p.PaidAt < ctx.To)
                    .Select(p => new { p.PaidAt, p.Kind, p.Amount })
                    .ToListAsync(ctx.Ct);
                // Months are the union of event months and payment months, so a month with
                // deposits but no events still appears, with zero events.
                return events.Select(e => new DateTime(e.EventDate.Year, e.EventDate.Month, 1))
                    .Concat(pays.Select(p => new DateTime(p.PaidAt.Year, p.PaidAt.Month, 1)))
                    .Distinct().OrderBy(m => m)
                    .Select(m =>
                    {
                        var ev = events.Where(e => e.EventDate.Year == m.Year && e.EventDate.Month == m.Month).ToList();
                        // Refunds are subtracted, so a 10,000 deposit and a 2,000 refund in the
                        // same month give 8,000.
                        var rec = pays.Where(p => p.PaidAt.Year == m.Year && p.PaidAt.Month == m.Month)
                            .Sum(p => p.Kind == CateringPaymentKind.Refund ? -p.Amount : p.Amount);
                        // The month label is formatted with the current culture.
                        return ReportContext.Row(m.ToString("MMM yyyy"), ev.Count, ev.Sum(e => e.Guests), ev.Sum(e => e.Total), rec);
                    });
            });

        yield return R.Def("catering.cancellations", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Date("Date"), C.Code("EventNo"), C.Text("Event"), C.Text("Client"), C.Text("Reason"),
            C.Money("Paid", true), C.Money("CancellationCharge", true), C.Money("Refunded", true))
            .Rows(async ctx =>
            {
                // Reads cancelled events directly rather than through the service, comparing
                // status as an int. Charge is 0 when no cancellation invoice exists.
                var events = await ctx.Db.CateringEvents.AsNoTracking()
                    .Where(e => (int)e.Status == (int)CateringEventStatus.Cancelled && e.EventDate >= ctx.From && e.EventDate < ctx.To)
                    .Select(e => new { e.Id, e.EventDate, e.EventNo, e.Title, Client = e.Customer.Name, e.CancelReason,
                        Charge = e.CancellationInvoice != null ? e.CancellationInvoice.NetTotal : 0m })
                    .ToListAsync(ctx.Ct);
                var ids = events.Select(r => r.Id).ToList();
                // These payments are not date-filtered, so Paid and Refunded are totals over each
                // event's whole life, not just this window.
                var pays = await ctx.Db.CateringPayments.AsNoTracking()
                    .Where(p => ids.Contains(p.EventId))
                    .Select(p => new { p.EventId, p.Kind, p.Amount })
                    .ToListAsync(ctx.Ct);
                // Paid excludes refunds, and Refunded sums the refund amounts as positive figures.
                return events.OrderBy(r => r.EventDate).Select(r => ReportContext.Row(r.EventDate, r.EventNo, r.Title, r.Client,
                    r.CancelReason, pays.Where(p => p.EventId == r.Id && p.Kind != CateringPaymentKind.Refund).Sum(p => p.Amount),
                    r.Charge, pays.Where(p => p.EventId == r.Id && p.Kind == CateringPaymentKind.Refund).Sum(p => p.Amount)));
            });

        // Every payment that moved in the window, with the kind and how it arrived — the receipts book.
        yield return R.Def("catering.payments", G, View).For(G).F(default(ReportFilterKind)).Cols(
            C.Time("PaidAt"), C.Code("ReceiptNo"), C.Code("EventNo"), C.Text("Client"), C.Text("Kind"), C.Text("Method"), C.Money("Amount", true))
            .Rows(async ctx =>
            {
                // Sorted by PaidAt in the database, so the receipts come out in time order.
                var rows = await ctx.Db.CateringPayments.AsNoTracking()
                    .Where(p => p.PaidAt >= ctx.From && p.PaidAt < ctx.To)
                    .OrderBy(p => p.PaidAt)
                    .Select(p => new { p.PaidAt, p.ReceiptNo, EventNo = p.Event.EventNo, Client = p.Event.Customer.Name,
                        p.Kind, p.PaymentMode, p.Amount })
                    .ToListAsync(ctx.Ct);
                // Refunds are negated, so the Amount column total is net cash received. Kind shows
                // as the enum member's name.
                return rows.Select(p => ReportContext.Row(p.PaidAt, p.ReceiptNo, p.EventNo, p.Client, p.Kind.ToString(),
                    p.PaymentMode, p.Kind == CateringPaymentKind.Refund ? -p.Amount : p.Amount));
            });
    }
}
