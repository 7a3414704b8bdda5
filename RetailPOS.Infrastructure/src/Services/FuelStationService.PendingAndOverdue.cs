/*
 * Decides whether fuel readings or credit sales still await invoicing, and computes how much of a
 * customer's balance is older than a day window.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task<bool> HasPendingFuelActivityAsync(CancellationToken ct)
    {
        // A closed reading whose meter did not advance needs no invoice, so only open readings or
        // advanced, unlinked ones count.
        if (await _db.NozzleShiftReadings.AnyAsync(
            r => r.ClosingReading == null || (r.ClosingReading.Value > r.OpeningReading
                                              && r.SalesInvoiceId == null), ct))
            return true;

        return await _db.NozzleCreditSales.AnyAsync(
            s => s.SalesInvoiceId == null, ct);
    }

    internal static async Task<decimal> OverdueAmountAsync(
        RetailPosDbContext db, ICustomerService customers, int customerId, int days, CancellationToken ct)
    {
        var pending = await customers.GetCurrentBalanceAsync(customerId, ct);
        if (pending <= 0)
            return 0m;

        var since = DateTime.Today.AddDays(-days);
        // Sums the unpaid part of each recent completed invoice; e.g. balance 500 with window
        // invoices netting 300, 150 paid net of change, gives 500 − 150 = 350 overdue.
        var settledForSince = await db.SalesInvoices
            .AsNoTracking()
            .Where(i => i.CustomerId == customerId
                && i.Status == SalesInvoiceStatus.Completed
                && i.InvoiceDate >= since)
            .SumAsync(i =>
                (decimal?)(i.NetTotal - (i.AmountPaid - i.ChangeGiven)), ct) ?? 0;

        // A negative window sum counts as zero, and the result never drops below zero.
        return Math.Max(0, Math.Round(pending - Math.Max(0, settledForSince), 2));
    }
}
