/*
 * Splits a customer's outstanding balance into aging buckets by applying it to that customer's
 * unpaid posted invoices, newest first, and adding each applied amount to a bucket by invoice age
 * in days.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // -- Aging --------------------------------------------------------
    public async Task<(decimal Current, decimal Days30, decimal Days60, decimal Days90Plus)>
        GetAgingAnalysisAsync(int customerId, decimal balance, CancellationToken ct = default)
    {
        // A zero or negative balance returns all-zero buckets without querying.
        if (balance <= 0) return (0, 0, 0, 0);

        // Due is net total minus net cash kept (paid less change), and ordering newest first
        // matches the balance to the most recent debt first.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.Status == SalesInvoiceStatus.Posted
                     && (i.NetTotal - (i.AmountPaid - i.ChangeGiven)) > 0)
            .OrderByDescending(i => i.InvoiceDate)
            .Select(i => new { i.InvoiceDate,
                Due = i.NetTotal - (i.AmountPaid - i.ChangeGiven) })
            .ToListAsync(ct);

        decimal current = 0, d30 = 0, d60 = 0, d90 = 0;
        var remaining = balance;

        foreach (var inv in invoices)
        {
            if (remaining <= 0) break;
            // For example, a balance of 150 against dues of 100 then 80 applies 100, then 50, and
            // the loop then stops.
            var applied = Math.Min(remaining, inv.Due);
            remaining -= applied;

            // Both sides are whole dates, so an invoice exactly 30 days old stays current and one
            // 31 days old goes to the 30-day bucket.
            var age = (DateTime.Today - inv.InvoiceDate.Date).TotalDays;
            if (age <= 30) current += applied;
            else if (age <= 60) d30 += applied;
            else if (age <= 90) d60 += applied;
            else d90 += applied;
        }

        // Any remainder not matched to specific invoices is attributed to 90+.
        d90 += Math.Max(0, remaining);

        return (current, d30, d60, d90);
    }
}
