using System.Text.Json;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// Pure (no I/O, no UI) logic for the purchase receiving hold / resume desk:
/// the saved shifts live as one JSON list in the <c>Setting</c> table under
/// <see cref="SettingKey"/>. Kept as a static store so the fragile parts
/// (parse a corrupted value, newest-first cap, recompute a saved shift's
/// total) are unit-testable without WPF or a database.
/// </summary>
public static class PurchaseHeldDraftStore
{
    /// <summary>Setting key the held-shift list is persisted under.</summary>
    public const string SettingKey = "Purchase.HeldDrafts";

    /// <summary>Oldest shifts are dropped beyond this — bounds setting size.</summary>
    public const int MaxDrafts = 50;

    /// <summary>
    /// Compact output keeps the single stored setting value small, since the whole list is
    /// rewritten on every hold.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Parses the stored list. Tolerates a missing, empty or corrupted value
    /// by returning an empty list; shifts with no lines are dropped.
    /// Newest first.
    /// </summary>
    public static List<PurchaseHeldDraft> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return [];
        try
        {
            var list = JsonSerializer.Deserialize<List<PurchaseHeldDraft>>(stored, Json)
                       ?? [];
            // Ordering here as well as in Serialize keeps callers newest-first even if the stored
            // value was written in another order.
            return list.Where(d => d.Lines.Count > 0)
                .OrderByDescending(d => d.HeldAt)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list, so the next Add or Remove overwrites the
            // corrupted value.
            return [];
        }
    }

    /// <summary>Serialises the list back, newest first, capped at <see cref="MaxDrafts"/>.</summary>
    public static string Serialize(IEnumerable<PurchaseHeldDraft> drafts) =>
        JsonSerializer.Serialize(drafts.OrderByDescending(d => d.HeldAt).Take(MaxDrafts).ToList(), Json);

    /// <summary>Adds (or replaces) a shift and returns the new stored JSON.</summary>
    public static string Add(string? stored, PurchaseHeldDraft draft)
    {
        if (draft.Lines.Count == 0)
            throw new InvalidOperationException("Nothing to hold - add at least one item.");
        // Dropping any entry with the same id first makes re-holding a resumed shift replace it
        // rather than duplicate it.
        var all = Parse(stored).Where(d => d.Id != draft.Id).ToList();
        // Appending is fine because Serialize reorders by HeldAt; the newest shift survives the
        // cap of 50.
        all.Add(draft);
        return Serialize(all);
    }

    /// <summary>Removes a shift by id and returns the new stored JSON.</summary>
    public static string Remove(string? stored, string draftId) =>
        Serialize(Parse(stored).Where(d => d.Id != draftId));

    /// <summary>
    /// Recomputes a shift's line total from its raw values - the same
    /// formula <see cref="PurchaseLineViewModel.LineTotal"/> uses — so the
    /// held list can show a total without instantiating live line VMs.
    /// </summary>
    public static decimal ComputeTotal(PurchaseHeldDraft draft)
    {
        decimal sum = draft.Lines.Sum(l =>
        {
            // Discount applies before tax: 2 x 10.00 at 10% off and 5% tax gives 18.00 + 0.90 =
            // 18.90.
            decimal discounted = l.Qty * l.UnitCost * (1 - l.DiscountPct / 100m);
            return discounted + discounted * (l.TaxPct / 100m);
        });
        // Only the final sum is rounded, so per-line fractions do not compound into the total.
        return Math.Round(sum + draft.OtherCharges, 2);
    }
}
