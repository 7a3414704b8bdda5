/*
 * Implements IPricingEngine with members that each throw NotImplementedException when called, so
 * no price is computed here; it also declares the request and result records passed through a
 * price quote.
 */
using RetailPOS.Application.Interfaces;

namespace RetailPOS.Application.Services;

/// <summary>Placeholder only.</summary>
public class NotImplementedPricingEngine : IPricingEngine
{
    public Task<PriceQuoteResult> GetPriceAsync(PriceQuoteRequest request, CancellationToken ct = default)
        => throw new NotImplementedException("Implement basic version in Phase 3, extend with rules in Phase 5.");

    public Task<IReadOnlyList<(int ProductId, decimal FromPrice, decimal ToPrice)>> PreviewRuleAsync(int priceRuleId, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task ApplyRuleAsync(int priceRuleId, int appliedByUserId, CancellationToken ct = default)
        => throw new NotImplementedException();
}

/// <summary>
/// CustomerId is nullable, so a quote can be requested without naming a customer.
/// </summary>
public record PriceQuoteRequest(int ProductId, int? CustomerId, string PriceType, decimal Quantity);
public record PriceQuoteResult(decimal UnitPrice, decimal DiscountPct, string AppliedRuleName);
