/*
 * Reads pharmacy panels and product details without tracking entities. Panel listing queries the
 * database first, then asks the customer service for each panel customer's current balance.
 * Product info loads a product with its units and generic, then prices each unit from its
 * PharmacyRules rate, the sales unit's rate and any stored price for that unit.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

/// <summary>
/// Infrastructure implementation of <see cref="IPharmacyService"/>. All query
/// logic lives here so the UI only depends on the Application-layer contract.
/// </summary>
public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(bool includeInactive, CancellationToken ct = default)
    {
        var q = _db.PharmacyPanels.AsNoTracking();
        // Unless includeInactive is true, only active panels are returned.
        if (!includeInactive) q = q.Where(p => p.IsActive);
        var rows = await q.Select(p => new { p.Id, p.CustomerId, Name = p.Customer.Name,
            p.DiscountPct, p.CoPayPct, p.RequiresApprovalNo, p.Notes, p.IsActive })
            .OrderBy(p => p.Name).ToListAsync(ct);
        var result = new List<PharmacyPanelDto>();
        // Balances are awaited one panel at a time after the query finishes, so N panels make N
        // balance calls.
        foreach (var p in rows)
            result.Add(new PharmacyPanelDto(p.Id, p.CustomerId, p.Name, p.DiscountPct,
                p.CoPayPct, p.RequiresApprovalNo, p.Notes, p.IsActive,
                await _customers.GetCurrentBalanceAsync(p.CustomerId, ct)));
        return result;
    }


    public async Task<PharmacyProductInfoDto?> GetProductInfoAsync(int productId, CancellationToken ct = default)
    {
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit)
            .Include(x => x.DrugGeneric)
            .FirstOrDefaultAsync(x => x.Id == productId, ct);
        // An unknown product id gives null rather than an error.
        if (p is null) return null;
        var fixedPrices = await _db.ProductUnitPrices.AsNoTracking()
            .Where(x => x.ProductId == productId).ToListAsync(ct);
        decimal salesRate = PharmacyRules.Rate(p.SalesUnit, p);
        // salesRate is computed once for all units; each unit takes the first stored price with
        // its UnitId, or null if none.
        var units = UnitsOf(p).Select(u => PricedUnitOption(p, u, PharmacyRules.Rate(u, p), salesRate,
                fixedPrices.FirstOrDefault(fp => fp.UnitId == u.Id))).ToList();
        return new PharmacyProductInfoDto(p.Id, p.RackLocation,
            p.DrugSchedule.ToString(), p.DrugGeneric?.Name ?? p.GenericName,
            p.Strength, p.DosageForm, p.MaxRetailPrice, p.DefaultDosage,
            p.CounsellingNotes, units);
    }
}
