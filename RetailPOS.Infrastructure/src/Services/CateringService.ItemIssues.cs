using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>Issue <paramref name="quantity"/> (default: the planned amount) of a hire item to its
    /// event, checked against what the store still holds.</summary>
    public async Task IssueAsync(int issueId, decimal? quantity, CancellationToken ct = default)
    {
        var row = await _db.CateringItemIssues
                           .Include(i => i.Event)
                           .Include(i => i.Item)
                           .FirstOrDefaultAsync(i => i.Id == issueId, ct)
                  ?? throw new InvalidOperationException("Not found.");

        if (row.Event.Status == CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {row.Event.EventNo} is cancelled.");

        var take = quantity ?? row.Planned;
        if (take < 0) throw new InvalidOperationException("The quantity cannot be negative.");
        // Issued may not drop below what has already come back, so the outstanding amount on this
        // row never goes negative.
        if (take < row.Returned + row.Broken + row.Missing)
            throw new InvalidOperationException("Fewer pieces than have already come back.");

        // The store holds the gross on hand - less whatever is already out on OTHER events.
        var outElsewhere = await _db.CateringItemIssues.AsNoTracking()
                                     .Where(i => i.ItemId == row.ItemId && i.Id != row.Id)
                                     .Select(i => i.Issued - i.Returned - i.Broken - i.Missing)
                                     .ToListAsync(ct);

        // Broken and missing pieces already came off OwnedQty when they were counted back.
        // Example: 100 owned and 30 still out on other events leave 70 that this row may hold out.
        var available = row.Item.OwnedQty - outElsewhere.Sum();
        if (take - (row.Returned + row.Broken + row.Missing) > available)
            throw new InvalidOperationException(
                $"Only {available:0.##} {row.Item.Name} are in the store - other events have the rest out.");

        // This sets the total issued rather than adding to it, so calling again corrects the
        // amount.
        row.Issued = take;
        if (row.Planned < take) row.Planned = take;   // taking more than planned raises the plan
        // A repeat issue keeps the time of the first issue.
        row.IssuedAt ??= DateTime.Now;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Ingredient quantities issued to the given events, summed per product.</summary>
    public async Task<Dictionary<int, decimal>> IngredientsOutAsync(
        IReadOnlyCollection<int> eventIds, CancellationToken ct = default)
    {
        var rows = await _db.CateringIngredientIssues.AsNoTracking()
                            .Where(i => eventIds.Contains(i.EventId))
                            .Select(i => new { i.ProductId, i.Quantity })
                            .ToListAsync(ct);

        return rows.GroupBy(r => r.ProductId)
                   .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));
    }

    /// <summary>
    /// The hire items of this event that have not come back yet, one line each: "Chair 40" means
    /// 40 chairs are still out.
    /// </summary>
    public async Task<List<string>> OpenItemsAsync(int eventId, CancellationToken ct = default)
    {
        // Rows whose items are all back are left out, so a fully returned event gives an empty
        // list.
        var open = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.EventId == eventId && i.Issued - i.Returned - i.Broken - i.Missing > 0)
            .Select(i => new { i.Item.Name, Out = i.Issued - i.Returned - i.Broken - i.Missing })
            .ToListAsync(ct);

        // "0.##" drops trailing zeros: 40.00 prints as "40" and 2.5 as "2.5".
        return open.Select(r => $"{r.Name} {r.Out:0.##}").ToList();
    }
}
