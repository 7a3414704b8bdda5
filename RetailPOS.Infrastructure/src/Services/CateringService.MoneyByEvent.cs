using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService
{
    #region DB-backed ops

    // Per-event money = (all payments summed, with DepositRefund negated — the kind's
    // signed effect on cash) and net invoice total. One grouped query + one invoice
    // lookup instead of 2·N sequential queries over the page of events.
    private async Task<Dictionary<int, EventMoney>> MoneyByEventAsync(IReadOnlyCollection<int> eventIds, CancellationToken ct)
    {
        if (eventIds.Count == 0) return new();
        var payments = await _db.CateringPayments.AsNoTracking()
            .Where(p => eventIds.Contains(p.EventId))
            .Select(p => new { p.EventId, p.Kind, p.Amount })
            .ToListAsync(ct);

        // An event's EffectiveInvoiceId is sales ?? cancellation — probe BOTH ids so
        // cancelled events keep their cancellation-invoice net.
        var evs = await _db.CateringEvents.AsNoTracking()
            .Where(e => eventIds.Contains(e.Id) && (e.SalesInvoiceId != null || e.CancellationInvoiceId != null))
            .Select(e => new { e.Id, e.SalesInvoiceId, e.CancellationInvoiceId })
            .ToListAsync(ct);
        var invoiceIds = evs.SelectMany(e => new int?[] { e.SalesInvoiceId, e.CancellationInvoiceId })
            .Where(i => i.HasValue).Select(i => i!.Value).ToList();
        var nets = await _db.SalesInvoices.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.Id) && i.Status == SalesInvoiceStatus.Posted)
            .ToDictionaryAsync(i => i.Id, i => i.NetTotal, ct);

        var result = new Dictionary<int, EventMoney>();
        // Every requested id gets an entry, even with no payments or invoices; duplicate ids are
        // handled once.
        foreach (var id in eventIds.Distinct())
        {
            // Example: a 1000 payment and a 300 DepositRefund give paid = 700. No payments gives
            // 0.
            var paid = payments.Where(p => p.EventId == id)
                .Sum(p => p.Kind == CateringPaymentKind.DepositRefund ? -p.Amount : p.Amount);
            var e = evs.FirstOrDefault(x => x.Id == id);
            decimal net;
            // Events with neither invoice id were filtered out of evs, so they land here with net
            // 0.
            if (e is null) net = 0m;
            else
            {
                // Invoices that are not Posted are missing from nets, so GetValueOrDefault makes
                // them count as 0.
                var a = e.SalesInvoiceId.HasValue ? (nets.GetValueOrDefault(e.SalesInvoiceId.Value)) : 0m;
                var b = e.CancellationInvoiceId.HasValue ? (nets.GetValueOrDefault(e.CancellationInvoiceId.Value)) : 0m;
                // When both invoices are posted, their nets are added together.
                net = a + b;
            }
            result[id] = new EventMoney(paid, net);
        }
        return result;
    }

    // Per-event charge totals as ONE grouped query. Charges live only on
    // DB-authoritative events (gate at the caller or the query naturally returns
    // nothing for events without rows).
    private async Task<Dictionary<int, decimal>> ChargesByEventAsync(IReadOnlyCollection<int> eventIds, CancellationToken ct = default)
    {
        if (eventIds.Count == 0) return new();
        var rows = await _db.CateringEventCharges.AsNoTracking()
            .Where(c => eventIds.Contains(c.EventId))
            .Select(c => new { c.EventId, c.Amount })
            .ToListAsync(ct);
        // Unlike MoneyByEventAsync, events with no charge rows are absent from the result, not
        // zero.
        return rows.GroupBy(r => r.EventId).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
    }

    #endregion
}
