using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
#if LEGACY_DUPLICATE // another data model (hire item units and rates); GetHireItemsAsync of CateringService.StaffAndSheets.cs stands
    public async Task<IReadOnlyList<CateringHireItemDto>> GetItemsAsync(bool includeInactive, CancellationToken ct = default)
    {
        var items = await _db.CateringHireItems.AsNoTracking()
            .Where(i => includeInactive || i.IsActive)
            .OrderBy(i => i.Category).ThenBy(i => i.Name)
            .ToListAsync(ct);

        // Items currently out, merged by item.
        var outNow = await _db.CateringItemIssues.AsNoTracking()
            .GroupBy(i => i.ItemId)
            .Select(g => new { Key = g.Key, Out = g.Sum(i => i.Issued - i.Returned - i.Broken - i.Missing) })
            .ToDictionaryAsync(x => x.Key, x => x.Out, ct);

        // Items with no issue rows are absent from outNow and report zero out.
        return items.Select(i => new CateringHireItemDto(
            i.Id, i.Name, i.Category, i.Unit,
            i.HiringRate, i.OwnedQty, i.IsActive,
            outNow.GetValueOrDefault(i.Id))).ToList();
    }
#endif

    /// <summary>
    /// Active, non-service products matching the search, capped at 500.
    /// </summary>
    public async Task<IReadOnlyList<CateringProductOptionDto>> GetIngredientProductsAsync(
        string? search = null, CancellationToken ct = default)
    {
        var q = _db.Products.AsNoTracking().Where(p => p.IsActive && !p.IsService);

        // A null, empty or whitespace search applies no filter and returns the first 500 by name.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // Name and code match on any substring, but barcode only on an exact match.
            q = q.Where(p => p.Name.Contains(s) || p.Code.Contains(s) || p.Barcode == s);
        }

        // Ordering before Take keeps the 500-row cap alphabetical. Products without a base unit
        // get an empty unit name.
        return await q.OrderBy(p => p.Name).Take(500)
            .Select(p => new CateringProductOptionDto(
                p.Id, p.Code, p.Name,
                p.BaseUnit != null ? p.BaseUnit.Name : "",
                p.CostPrice))
            .ToListAsync(ct);
    }
}
