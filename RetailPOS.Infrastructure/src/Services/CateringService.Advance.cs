using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>Advances received from <paramref name="from"/> up to, not including, <paramref name="toExclusive"/>.</summary>
    private async Task<decimal> AdvanceReceivedAsync(DateTime from, DateTime toExclusive, CancellationToken ct)
        => await _db.CateringPayments.AsNoTracking()
            .Where(p => p.Kind == CateringPaymentKind.Advance && p.PaidAt >= from && p.PaidAt < toExclusive)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
}
