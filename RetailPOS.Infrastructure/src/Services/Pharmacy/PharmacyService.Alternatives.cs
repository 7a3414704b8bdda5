/*
 * Finds substitute products for a given product. It loads the product, narrows active non-service
 * candidates in the database, then matches them in memory by generic id or normalized generic
 * name. Stock for the matched set is summed from ledger entries, and results are sorted same
 * strength first, then in stock, then price, then name.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(
        int productId, int warehouseId, CancellationToken ct = default)
    {
        Product? p = await _db.Products.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == productId, ct);
        // A product with neither a generic id nor a generic name has nothing to group by, so it
        // gets an empty list.
        if (p is null || (p.DrugGenericId is null && string.IsNullOrWhiteSpace(p.GenericName)))
            return Array.Empty<DrugAlternativeDto>();

        IQueryable<Product> candidates = _db.Products.AsNoTracking()
            .Where(x => x.Id != productId && x.IsActive && x.IsService == false);
        // With a generic id, rows that have no id but do have a generic name are kept too, because
        // the in-memory step can still match them by name.
        if (p.DrugGenericId is int gid)
            candidates = candidates.Where(x => x.DrugGenericId == gid ||
                                               (x.DrugGenericId == null && x.GenericName != null));
        else
            candidates = candidates.Where(x => x.GenericName != null);

        var fetched = await candidates
            .Select(x => new { x.Id, x.Name, x.GenericName, x.DrugGenericId, x.Strength, x.DosageForm,
                               x.Manufacturer, x.SalePrice, x.RackLocation })
            .ToListAsync(ct);

        string? genericKey = Norm(p.GenericName);
        // A candidate joins the group if its generic id equals the product's, or if its normalized
        // generic name equals the product's.
        var group = fetched
            .Where(m => (p.DrugGenericId.HasValue && m.DrugGenericId == p.DrugGenericId) ||
                        Norm(m.GenericName) == genericKey)
            .ToList();

        if (group.Count == 0) return Array.Empty<DrugAlternativeDto>();

        var ids = group.Select(m => m.Id).ToList();
        // Stock is the sum of QuantityChangeBaseUnit per product. A warehouseId of 0 sums every
        // warehouse, and products with no entries show zero.
        var stock = await _db.StockLedgerEntries.AsNoTracking()
            .Where(s => ids.Contains(s.ProductId))
            .Where(s => warehouseId == 0 || s.WarehouseId == warehouseId)
            .GroupBy(s => s.ProductId)
            .Select(g => new { g.Key, Q = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToDictionaryAsync(x => x.Key, x => x.Q, ct);

        string? strength = Norm(p.Strength);
        string? form = Norm(p.DosageForm);

        // Null strengths compare as empty, so two products without a strength count as the same
        // strength.
        return group
            .Select(a => new DrugAlternativeDto(
                a.Id, a.Name, a.GenericName, a.Strength, a.DosageForm, a.Manufacturer,
                a.SalePrice,
                stock.GetValueOrDefault(a.Id, decimal.Zero),
                a.RackLocation,
                (Norm(a.Strength) ?? "") == (strength ?? "")))
            .OrderByDescending(a => a.SameStrength)
            .ThenByDescending(a => a.Stock > decimal.Zero)
            .ThenBy(a => a.SalePrice)
            .ThenBy(a => a.Name)
            .ToList();
    }
}
