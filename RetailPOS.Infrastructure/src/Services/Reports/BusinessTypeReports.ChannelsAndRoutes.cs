/*
 * Builds two report row sets from a ReportContext, each row an object array. One groups net sales
 * by the customer's outlet channel and gives each channel's share of the total. The other lists
 * active routed customers whose most recent completed invoice or booked order falls before a day
 * window.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Reports specific to a business type (outlet channel).</summary>
internal static partial class BusinessTypeReports
{
    /// <summary>
    /// Each row holds a channel, its net sum and its percent of all net, rounded to two decimals.
    /// For example, 250 of 1000 gives 25. A zero total yields 0 instead of dividing by zero.
    /// </summary>
    static async Task<IEnumerable<object[]>> CreditSalesByCustomer(ReportContext ctx)
    {
        // A blank channel, or a customer missing from this map, lands in the "-" group.
        var channels = await ctx.Db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.OutletChannel })
            .ToDictionaryAsync(c => c.Id, c => string.IsNullOrWhiteSpace(c.OutletChannel) ? "-" : c.OutletChannel, ctx.Ct);
        var sales = await ctx.SaleFactsAsync();
        var total = sales.Sum(s => s.Net);
        return sales.GroupBy(s => channels.TryGetValue(s.CustomerId, out var ch) ? ch : "-")
            .OrderByDescending(g => g.Sum(s => s.Net))
            .Select(g => new object[] { g.Key, g.Sum(s => s.Net), total == 0 ? 0 : Math.Round(g.Sum(s => s.Net) / total * 100, 2) });
    }

    static async Task<IEnumerable<object[]>> DueButNotOrderedRouteCustomers(ReportContext ctx)
    {
        var due = await ctx.Db.Customers.AsNoTracking().Where(c => c.RouteId != null && c.IsActive)
            .Select(c => new { c.Id, c.Name, c.Phone, Route = c.Route!.Name }).ToListAsync(ctx.Ct);
        // last order date per customer = max(invoice date, booked date)
        var lastInvoice = await ctx.Db.SalesInvoices.AsNoTracking().Where(s => s.Status == InvoiceStatus.Completed)
            .Select(s => new { s.CustomerId, s.InvoiceDate }).ToListAsync(ctx.Ct);
        var lastBooked = await ctx.Db.BookedOrders.AsNoTracking()
            .Select(o => new { o.CustomerId, InvoiceDate = o.BookedAt }).ToListAsync(ctx.Ct);
        // Customers with neither an invoice nor a booked order get no entry.
        var last = lastInvoice.Concat(lastBooked).GroupBy(x => x.CustomerId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.InvoiceDate));
        // With Days = 30, customers whose last order is older than 30 days before today's midnight
        // are listed, along with those who never ordered; the latter show "-" as their date.
        var cutoff = DateTime.Today.AddDays(-ctx.P.Days);
        return due.Where(d => !last.TryGetValue(d.Id, out var l) || l < cutoff)
            .OrderBy(d => d.Route).ThenBy(d => d.Name)
            .Select(d => new object[] { d.Route, d.Name, d.Phone ?? "-",
                last.TryGetValue(d.Id, out var l) ? l.ToString("yyyy-MM-dd") : "-" });
    }
}
