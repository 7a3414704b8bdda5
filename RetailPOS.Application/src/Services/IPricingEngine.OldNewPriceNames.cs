using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Pricing engine. Computes an item's final unit price through the
/// configured price rules; rules can be previewed and applied by administration.
/// </summary>
public interface IPricingEngine
{
    /// <summary>
    /// Computes an item's final price without modifying any data.
    /// </summary>
    Task<PriceQuoteResult> GetPriceAsync(PriceQuoteRequest request, CancellationToken ct = default);

    /// <summary>
    /// Each price that would move under the given rule — lets an administrator review before
    /// committing.
    /// </summary>
    Task<IReadOnlyList<(int ProductId, decimal OldPrice, decimal NewPrice)>> PreviewRuleAsync(int priceRuleId, CancellationToken ct = default);

    /// <summary>
    /// Permanently applies a rule to the affected items.
    /// </summary>
    Task ApplyRuleAsync(int priceRuleId, int appliedByUserId, CancellationToken ct = default);
}
