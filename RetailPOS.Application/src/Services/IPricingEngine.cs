using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.Services;

/// <summary>
/// The single point through which any module resolves a
/// resolved unit price for a customer/product/unit/qty.
/// Never inspects a specific business-type string: keyed off
/// <see cref="Domain.Constants.PriceSources"/> config only.
/// </summary>
public interface IPricingEngine
{
    /// <summary>Recomputes SaleRate for every item in <paramref name="request"/>
    /// against the current DB state — always runs (priority: #1
    /// rule, #2 catalog product.SaleRate). <c>QtyDiscountChartEnabled</c>
    /// business type only: not consumed by POS at all
    /// — chart-driven orders override their own
    /// per-line QtyDiscountPct directly in <c>SaleOrderService</c> without
    /// reading <paramref name="request.IgnoreQtyDiscount"/> here.</summary>
    Task<PriceQuoteResult> GetPriceAsync(PriceQuoteRequest request, CancellationToken ct = default);

    /// <summary>Per-invoice preview for a "Preview" button: the
    /// qualifying lines of each invoice
    /// this rule targets, under current (not yet applied) rule config.
    /// Returns (ProductId, FromPrice, ToPrice). Honors <see cref="PriceRule.MinQty"/>
    /// as the line qty floor (filter). No filter means the customer's own LOCAL
    /// sales (head-toggle parity) — a SUPPLIER-side rule previews its supplier
    /// lines the same way.</summary>
    Task<IReadOnlyList<(int ProductId, decimal FromPrice, decimal ToPrice)>> PreviewRuleAsync(int priceRuleId, CancellationToken ct = default);

    /// <summary>Live impact per qualifying invoice line
    /// (never a saved snapshot): writes the rule's recomputed rate
    /// into every alive invoice line the rule targets today (same
    /// qualifying set BackLoadInCardEntryService/PriceRulesController
    /// originally used, plus the date window clamp), last matching
    /// rule (highest Id) wins on overlap.</summary>
    Task ApplyRuleAsync(int priceRuleId, int appliedByUserId, CancellationToken ct = default);
}
