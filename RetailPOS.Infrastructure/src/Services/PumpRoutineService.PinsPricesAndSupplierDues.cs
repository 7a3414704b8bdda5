/*
 * Answers read-only queries on the shared _db context: active users with whether a quick PIN is
 * set, fuel prices scheduled for later, and unpaid purchase invoices totalled per supplier. The
 * supplier query first reads a payment-terms setting from _settings, then groups invoice rows in
 * memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    #region Users & PINs

    /// <summary>
    /// Exposes only whether a PIN hash exists, never the hash itself.
    /// </summary>
    public async Task<IReadOnlyList<UserPinStatusDto>> GetUserPinsAsync(CancellationToken ct = default)
        => await _db.Users.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.FullName)
            .Select(u => new UserPinStatusDto(u.Id, u.FullName, u.QuickPinHash != null))
            .ToListAsync(ct);

    #endregion

    #region Fuel prices + supplier dues

    /// <summary>
    /// Fuel prices whose <c>EffectiveFrom</c> is in the future, earliest
    /// first, shaped into DTOs.
    /// </summary>
    public async Task<IReadOnlyList<FuelPriceDto>> GetUpcomingPricesAsync(CancellationToken ct = default)
    {
        // Prices taking effect at exactly this moment are excluded by the strict comparison.
        var now = DateTime.Now;
        var rows = await _db.FuelPrices.AsNoTracking()
            .Where(p => p.EffectiveFrom > now)
            .OrderBy(p => p.EffectiveFrom)
            .Select(p => new FuelPriceDto(
                p.Id, p.ProductId, p.Product.Name, p.PricePerLiter, p.EffectiveFrom))
            .ToListAsync(ct);
        return rows;
    }

    public async Task<IReadOnlyList<SupplierDueDto>> GetSupplierDuesAsync(CancellationToken ct = default)
    {
        var raw = await _settings.GetValueAsync(SupplierTermsDaysSetting, ct);
        // A missing, non-numeric or negative setting falls back to 7 days.
        var terms = int.TryParse(raw, out var t) && t >= 0 ? t : 7;
        // An invoice with 0.009 or less outstanding counts as settled.
        var rows = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.TotalAmount - p.PaidAmount > 0.009m)
            .Select(p => new { p.SupplierId, Name = p.Supplier.Name, p.InvoiceDate,
                               Due = p.TotalAmount - p.PaidAmount })
            .ToListAsync(ct);
        // Example: unpaid invoices on days 1 and 5 with 7-day terms give an oldest date of day 1
        // and DueBy of day 8, overdue once today is later.
        return rows
            .GroupBy(r => new { r.SupplierId, r.Name })
            .Select(g => new SupplierDueDto(
                g.Key.SupplierId, g.Key.Name,
                g.Count(),
                g.Sum(r => r.Due),
                g.Min(r => r.InvoiceDate),
                g.Min(r => r.InvoiceDate.AddDays(terms)),
                g.Min(r => r.InvoiceDate.AddDays(terms)) < DateTime.Today))
            .OrderBy(r => r.DueBy).ToList();
    }

    #endregion
}
