using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

public static class DbContextWalkInCustomerExtensions
{
    public const string WalkInCode = "CUS-0001";

    /// <summary>
    /// Resolves the seeded Walk-in Customer (CUS-0001 first, else the lowest-id active Cash-type customer), falling
    /// back to any visible customer with the walk-in code. If none exists at all (a fresh database that never ran the
    /// seeder), the walk-in is created and returned.
    /// Callers own transaction lifetime — this only reads/writes through the supplied <paramref name="db"/> instance,
    /// so its <c>SaveChangesAsync</c> participates in whatever transaction the caller has already begun.
    /// </summary>
    public static async Task<int> GetWalkInCustomerIdAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        // The fallback query still finds the walk-in code when that customer is inactive or not
        // Cash-type, but the query filters keep soft-deleted rows hidden.
        var id = await db.Customers.AsNoTracking()
            .Where(c => c.Type == CustomerAccountType.Cash && c.IsActive)
            .OrderBy(c => c.Code == WalkInCode ? 0 : 1).ThenBy(c => c.Id)
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(ct)
            ?? await db.Customers.AsNoTracking()
                .Where(c => c.Code == WalkInCode)
                .Select(c => (int?)c.Id)
                .FirstOrDefaultAsync(ct);
        if (id is not null) return id.Value;

        // A soft-deleted walk-in (e.g. removed through the UI's Delete action) must not trick us into creating a
        // duplicate — restore it instead, so the seeded identity is preserved across the delete/recreate cycle.
        var deletedId = await db.Customers.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.Code == WalkInCode)
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(ct);
        if (deletedId is { } restoreId)
        {
            // ExecuteUpdateAsync writes straight to the database and skips the change tracker, so
            // no SaveChangesAsync is needed. The row comes back both undeleted and active.
            await db.Customers.IgnoreQueryFilters()
                .Where(c => c.Id == restoreId)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsDeleted, false).SetProperty(c => c.IsActive, true), ct);
            return restoreId;
        }

        var walkIn = new Customer { Code = WalkInCode, Name = "Walk-in Customer", Type = CustomerAccountType.Cash, IsActive = true };
        db.Customers.Add(walkIn);
        // The new Id is known only after the save, so it is read back from walkIn after this call.
        await db.SaveChangesAsync(ct);
        return walkIn.Id;
    }
}
