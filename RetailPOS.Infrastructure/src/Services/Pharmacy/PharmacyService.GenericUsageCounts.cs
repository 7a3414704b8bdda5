/*
 * Lists drug generics, optionally only active ones and those whose name contains the trimmed
 * search text, keeping at most 500 by name, and adds each one's count of linked products.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<DrugGenericDto>> GetGenericsAsync(
        string? search, bool includeInactive, CancellationToken ct = default)
    {
        var qry = _db.DrugGenerics.AsNoTracking().AsQueryable();
        if (!includeInactive) qry = qry.Where(g => g.IsActive);
        // A null, empty or whitespace search applies no name filter.
        if (!string.IsNullOrWhiteSpace(search))
            qry = qry.Where(g => g.Name.Contains(search.Trim()));

        // Ordering comes before Take, so the 500 kept are the first alphabetically by name.
        var list = await qry.OrderBy(g => g.Name).Take(500).ToListAsync(ct);
        var ids  = list.Select(r => r.Id).ToList();

        // Single grouped query for product-usage counts — avoids N+1.
        var counts = await _db.Products.AsNoTracking()
            .Where(p => p.DrugGenericId != null && ids.Contains(p.DrugGenericId.Value))
            .GroupBy(p => p.DrugGenericId!.Value)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        // A generic with no linked products has no dictionary entry, so it reports 0.
        return list.Select(r => new DrugGenericDto(r.Id, r.Code, r.Name, r.Category, r.IsActive,
            counts.TryGetValue(r.Id, out var n) ? n : 0)).ToList();
    }
}
