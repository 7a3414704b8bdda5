/*
 * Quotes a price for one product. It reads the product's sale price and, when a customer id is
 * given and that customer exists, the customer's discount percentage. It returns both values in
 * the quote without combining them.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Basic pricing engine. Reads the unit price directly from Products and
/// applies the customer's flat discount percentage if a customer is given.
/// Bulk price rules are not supported yet.
/// </summary>
public class BasicPricingEngine : IPricingEngine
{
    private readonly RetailPosDbContext _db;

    public BasicPricingEngine(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<PriceQuoteResult> GetPriceAsync(PriceQuoteRequest request, CancellationToken ct = default)
    {
        // This is a read-only lookup, and an unknown product id throws instead of producing a
        // zero-price quote.
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == request.ProductId, ct)
            ?? throw new KeyNotFoundException($"Product {request.ProductId} not found.");

        decimal unitPrice = product.SalePrice;
        decimal discountPct = 0m;
        // If there is no customer id, or no customer matches it, the discount stays at zero
        // instead of failing.
        if (request.CustomerId.HasValue)
        {
            var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CustomerId.Value, ct);
            if (customer != null)
            {
                discountPct = customer.DiscountPct;
            }
        }
        // The discount goes back as a separate value, and the unit price is the product's sale
        // price unchanged.
        return new PriceQuoteResult(unitPrice, discountPct, null);
    }

    public Task<IReadOnlyList<(int ProductId, decimal FromPrice, decimal ToPrice)>> PreviewRuleAsync(int priceRuleId, CancellationToken ct = default)
    {
        throw new NotImplementedException("Bulk Price Management rule engine — Phase 5. See phased plan.");
    }

    public Task ApplyRuleAsync(int priceRuleId, int appliedByUserId, CancellationToken ct = default)
    {
        throw new NotImplementedException("Bulk Price Management rule engine — Phase 5. See phased plan.");
    }
}
