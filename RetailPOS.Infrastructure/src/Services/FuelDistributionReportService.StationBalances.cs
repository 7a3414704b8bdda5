/*
 * Builds one balance line per customer with any confirmed fuel delivery, optionally limited to one
 * customer. The last delivery date comes from all confirmed deliveries, while count, litres and
 * net totals come only from ConfirmedDeliveriesIn, so a line can show zero period figures. Lines
 * are sorted by current balance, highest first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelStationBalanceLineDto>> GetStationBalancesAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var deliveries = await _db.FuelDeliveries
            .AsNoTracking()
            .Where(d => d.Status == FuelDeliveryStatus.Confirmed
                && (filter.CustomerId == null || d.CustomerId == filter.CustomerId))
            .Select(d => new { d.CustomerId, d.DeliveredAt })
            .ToListAsync(ct);

        var grouped = deliveries
            .GroupBy(d => d.CustomerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                LastDeliveryAt = g.Max(d => d.DeliveredAt)
            })
            .ToList();

        // A delivery without a sales invoice adds 0 to the net total but still counts its litres.
        var periodDeliveries = await ConfirmedDeliveriesIn(filter)
            .Select(d => new
            {
                d.CustomerId,
                d.QuantityLiters,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m
            })
            .ToListAsync(ct);

        var customerIds = grouped.Select(g => g.CustomerId).ToList();
        // IgnoreQueryFilters keeps customers that global query filters would hide, so their lines
        // still get a name and a limit.
        var customers = await _db.Customers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.CreditLimit })
            .ToDictionaryAsync(c => c.Id, ct);

        var rows = new List<FuelStationBalanceLineDto>();
        foreach (var item in grouped)
        {
            // A customer missing from the dictionary leaves c null, giving the name "?" and a
            // limit of 0.
            customers.TryGetValue(item.CustomerId, out var c);
            var balance = await _customers.GetCurrentBalanceAsync(item.CustomerId, ct);
            var agg = periodDeliveries
                .Where(d => d.CustomerId == item.CustomerId)
                .ToList();

            var creditLimit = c?.CreditLimit ?? 0m;
            // Days since delivery compares calendar dates, so a delivery yesterday at 18:00 gives
            // 1. A limit of 0 never flags a line as over its limit.
            rows.Add(new FuelStationBalanceLineDto(
                item.CustomerId,
                c?.Name ?? "?",
                agg.Count,
                agg.Sum(x => x.QuantityLiters),
                agg.Sum(x => x.Net),
                item.LastDeliveryAt,
                (int)(DateTime.Today - item.LastDeliveryAt.Date).TotalDays,
                balance,
                creditLimit,
                creditLimit > 0m && balance > creditLimit));
        }

        return rows.OrderByDescending(l => l.Balance).ToList();
    }
}
