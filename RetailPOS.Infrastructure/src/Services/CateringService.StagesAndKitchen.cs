using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Catering & events: moving an event through its stages, its guest counts, the kitchen's
/// ingredient sheet, and sending ingredients to the kitchen (and taking them back) as stock
/// adjustments with a register row per ingredient.
/// </summary>
public partial class CateringService : ICateringService
{
    public async Task<CateringEventDto> SetStatusAsync(int eventId, string status, int userId,
        bool canApprove = false, CancellationToken ct = default)
    {
        // Anything from New up to Completed - the pipeline forward. Cancellation goes through its
        // own call, because it needs a reason, and settling happens by itself.
        var target = ParseEnum<CateringEventStatus>(status, nameof(status));
        var e = await _db.CateringEvents.Include(x => x.Dishes).FirstOrDefaultAsync(x => x.Id == eventId, ct)
                ?? throw new InvalidOperationException("Event not found.");

        if (e.Status == CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {e.EventNo} is cancelled.");
        if (target == CateringEventStatus.Cancelled)
            throw new InvalidOperationException("Use Cancel event to cancel a booking (a reason is needed).");
        if (target == CateringEventStatus.Settled)
            throw new InvalidOperationException("An event is settled by itself once its final bill is made and fully paid.");
        if (e.Status == CateringEventStatus.Settled)
            throw new InvalidOperationException($"Event {e.EventNo} is already settled.");
        // A billed event may still move to Completed but not below it. Settled and Cancelled
        // targets are already turned away above, so Completed is the only target left here.
        if (e.SalesInvoiceId != null && (int)target < (int)CateringEventStatus.Completed)
            throw new InvalidOperationException($"Event {e.EventNo} is already billed - void its bill first.");

        var now = DateTime.Now;

        // ----- confirming: the advance rule -------------------------------------------------------
        if (target >= CateringEventStatus.Confirmed && e.Status < CateringEventStatus.Confirmed)
        {
            var settings = await GetSettingsAsync(ct);
            // A zero percentage, or a caller allowed to approve, skips the check, but ConfirmedAt
            // is still stamped.
            if (settings.MinAdvancePct > 0 && !canApprove)
            {
                var price = await PriceAsync(e, ct);
                var paid = (await MoneyByEventAsync(new[] { e.Id }, ct)).GetValueOrDefault(e.Id).Paid;
                // For example, a total of 12,345.67 at 25% gives 3,086.4175, which rounds to
                // 3,086.42.
                var required = Math.Round(price.Total * settings.MinAdvancePct / 100m, 2, MidpointRounding.AwayFromZero);
                if (paid < required)
                    throw new InvalidOperationException(
                        $"An advance of at least {required:N2} ({settings.MinAdvancePct:0.##}%) is needed to confirm - " +
                        $"{paid:N2} received. A manager can confirm anyway.");
            }
            // The first confirmation time is kept. Stepping back below Confirmed does not clear
            // it.
            e.ConfirmedAt ??= now;
        }
        if (target == CateringEventStatus.Quoted) e.QuotedAt ??= now;
        if (target == CateringEventStatus.Completed) e.CompletedAt ??= now;
        // Stepping back below Completed clears the completion stamp.
        if ((int)target < (int)CateringEventStatus.Completed) e.CompletedAt = null;

        e.Status = target;
        await _db.SaveChangesAsync(ct);
        return await GetEventAsync(eventId, ct);
    }

    public async Task<CateringEventDto> UpdateGuestsAsync(int eventId, int? confirmedGuests, int? actualGuests,
        CancellationToken ct = default)
    {
        // Null is allowed and overwrites the stored count, so leaving a count out clears it.
        if (confirmedGuests is < 0 || actualGuests is < 0)
            throw new InvalidOperationException("A guest count cannot be negative.");
        var e = await _db.CateringEvents.FirstOrDefaultAsync(x => x.Id == eventId, ct)
                ?? throw new InvalidOperationException("Event not found.");
        EnsureEditable(e);
        e.ConfirmedGuests = confirmedGuests;
        e.ActualGuests = actualGuests;
        await _db.SaveChangesAsync(ct);
        return await GetEventAsync(eventId, ct);
    }

    /// <summary>Called by the quotation module when a quotation is marked sent.</summary>
    public async Task MarkQuotedAsync(int eventId, CancellationToken ct = default)
    {
        var e = await _db.CateringEvents.FirstOrDefaultAsync(x => x.Id == eventId, ct)
                ?? throw new InvalidOperationException("Event not found.");
        // Only a New event moves to Quoted. Any later stage is left alone without an error.
        if (e.Status != CateringEventStatus.New) return; // never drag an event backwards
        e.Status = CateringEventStatus.Quoted;
        e.QuotedAt ??= DateTime.Now;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The ingredients an event needs at a guest count - every dish's recipe scaled to the count
    /// and summed per product, with the dishes that call for each.
    /// </summary>
    private async Task<(CateringEvent Event, int Guests, Dictionary<int, Need> Needs)>
        NeedsAsync(int eventId, int? guests, CancellationToken ct)
    {
        var e = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Dishes).ThenInclude(d => d.Dish!)
                .ThenInclude(d => d.Ingredients).ThenInclude(i => i.Product!)
                .ThenInclude(p => p!.BaseUnit)
            .FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");

        // A guest count passed in overrides the event's billable count.
        var count = guests ?? CateringPricing.BillableGuests(e.ExpectedGuests, e.ConfirmedGuests, e.ActualGuests);
        var needs = new Dictionary<int, Need>();
        foreach (var d in e.Dishes.Where(d => !d.IsDeleted && d.Dish != null))
        foreach (var ing in d.Dish!.Ingredients.Where(i => !i.IsDeleted && i.Product != null))
        {
            // How much this dish needs at the event's guest count - the same scaling the quote uses.
            var need = CateringPricing.Scale(ing.Quantity, d.Dish!.RecipeForGuests, count);
            // The first dish that uses a product creates its entry at quantity zero, and the line
            // below adds this dish's share.
            if (!needs.TryGetValue(ing.ProductId, out var n))
                needs[ing.ProductId] = n =
                    new Need(ing.ProductId, ing.Product!.Code, ing.Product.Name, ing.Product.BaseUnit?.Name ?? "",
                        ing.Product.CostPrice, 0, new List<string>());
            // The with-copy only replaces the quantity. The copy shares the same Dishes list, so
            // the add below still reaches the stored entry.
            needs[ing.ProductId] = n with { Quantity = n.Quantity + need };
            if (!n.Dishes.Contains(d.Dish.Name)) n.Dishes.Add(d.Dish.Name);
        }
        return (e, count, needs);
    }

    /// <summary>What the store has on the shelf of one ingredient.</summary>
    private async Task<decimal> OnHandAsync(int productId, int warehouseId, CancellationToken ct)
        => _stock is null ? 0 : await _stock.GetCurrentStockAsync(productId, warehouseId, ct);

    /// <summary>The kitchen sheet - what the recipes call for, against what already went out.</summary>
    public async Task<CateringKitchenSheetDto> GetKitchenSheetAsync(int eventId, int? guests = null,
        CancellationToken ct = default)
    {
        var (e, count, needs) = await NeedsAsync(eventId, guests, ct);
        var issued = await IngredientsOutAsync(new[] { eventId }, ct);
        var warehouse = await MainWarehouseIdAsync(ct);

        var lines = new List<CateringKitchenLineDto>();
        foreach (var n in needs.Values.OrderBy(n => n.Name))
        {
            var taken = issued.GetValueOrDefault(n.ProductId);
            var onHand = await OnHandAsync(n.ProductId, warehouse, ct);
            // What the kitchen still needs to take: what the sheets call for, less what it has
            // already had, less what is on the shelf - never negative.
            var toIssue = Math.Max(0m, n.Quantity - taken - onHand);
            lines.Add(new CateringKitchenLineDto(n.ProductId, n.Code, n.Name, n.Unit,
                n.Quantity, taken, onHand, toIssue, n.CostPrice,
                Math.Round(n.Quantity * n.CostPrice, 2, MidpointRounding.AwayFromZero),
                n.Dishes));
        }
        var dishes = (await GetEventAsync(eventId, ct)).Dishes;
        return new CateringKitchenSheetDto(e.Id, e.EventNo, e.Title, e.EventDate, count, lines,
            lines.Sum(l => l.Cost), dishes, e.KitchenNotes);
    }

    /// <summary>
    /// Send ingredients to an event's kitchen, or take them back.
    ///
    /// Quantities are signed: a positive figure goes to the kitchen as a stock decrease, a negative
    /// figure is taken back unused as a stock increase. Each line also gets a register row, so the
    /// issued column is one running balance per ingredient.
    /// </summary>
    public async Task<string> IssueIngredientsAsync(int eventId, IReadOnlyList<CateringIssueLineDto> lines,
        int userId, CancellationToken ct = default)
    {
        if (_stockAdjustments is null)
            throw new InvalidOperationException("Stock is not available here.");

        // Lines are netted per product. For example, +5 and -5 for one ingredient cancel out and
        // are dropped.
        var wanted = (lines ?? Array.Empty<CateringIssueLineDto>())
            .Where(l => l.Quantity != 0)
            .GroupBy(l => l.ProductId)
            .Select(g => new CateringIssueLineDto(g.Key, g.Sum(x => x.Quantity)))
            .Where(l => l.Quantity != 0)
            .ToList();
        if (wanted.Count == 0)
            throw new InvalidOperationException("Enter the quantities to send to the kitchen.");

        var info = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == eventId, ct)
                   ?? throw new InvalidOperationException("Event not found.");
        if (info.Status == CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {info.EventNo} is cancelled.");

        var issuedSoFar = await IngredientsOutAsync(new[] { eventId }, ct);

        // A quantity taken back has to fit inside what was sent - more cannot be returned from the
        // kitchen than was ever sent to it.
        var back = wanted.Where(l => l.Quantity < 0).ToList();
        foreach (var b in back)
            if (-b.Quantity > issuedSoFar.GetValueOrDefault(b.ProductId) + 0.0005m)
                throw new InvalidOperationException("More is being taken back than was sent to the kitchen for this event.");

        // Costs are read fresh - an ingredient's cost may have been edited since the sheet was made.
        var ids = wanted.Select(l => l.ProductId).ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && !p.IsService)
            .ToDictionaryAsync(p => p.Id, ct);
        // The ids are already distinct after grouping, so a shortfall can only mean a product that
        // is missing or is a service.
        if (products.Count != ids.Count)
            throw new InvalidOperationException("One of the ingredients is missing or is a service, not a stock item.");

        var warehouse = await MainWarehouseIdAsync(ct);
        var numbers = new List<string>();

        // Decreases first, then returns - an adjustment is either an increase or a decrease,
        // never both.
        foreach (var (mode, group) in new[]
                 {
                     ("Decrease", wanted.Where(l => l.Quantity > 0).ToList()),
                     ("Increase", back)
                 })
        {
            if (group.Count == 0) continue;

            var reason = mode == "Decrease"
                ? $"Catering {info.EventNo} - sent to kitchen"
                : $"Catering {info.EventNo} - returned from kitchen";

            // Each group is saved on its own. If the returns fail, the sends are already recorded
            // as an adjustment and register rows.
            var result = await _stockAdjustments.CreateAsync(new CreateStockAdjustmentDto(
                warehouse, mode, reason, info.Title,
                group.Select(l => new StockAdjustmentLineInputDto(
                    l.ProductId, Math.Abs(l.Quantity), products[l.ProductId].CostPrice, reason, null)).ToList()), ct);
            numbers.Add(result.AdjustmentNo);

            // One register row per line, the send (or the take-back) as its own row.
            _db.ChangeTracker.Clear();
            foreach (var l in group)
                _db.CateringIngredientIssues.Add(new CateringIngredientIssue
                {
                    EventId = eventId, ProductId = l.ProductId, Quantity = l.Quantity,
                    UnitCost = products[l.ProductId].CostPrice,
                    StockAdjustmentId = result.Id, AdjustmentNo = result.AdjustmentNo, IssuedAt = DateTime.Now,
                });
            await _db.SaveChangesAsync(ct);
        }

        // Gives one adjustment number, or two when there are both sends and returns, decreases
        // first.
        return string.Join(", ", numbers);
    }
}
