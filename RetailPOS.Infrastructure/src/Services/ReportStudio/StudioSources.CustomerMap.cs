/*
 * Loads all customers without change tracking and returns them as CustomerX records keyed by id,
 * with group and route resolved to their names.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    public static async Task<Dictionary<int, CustomerX>> CustomerMapAsync(StudioLoadContext ctx)
    {
        // Projecting to an anonymous type fetches only these columns; a missing group or route
        // gives a null name.
        var rows = await ctx.Db.Customers.AsNoTracking().Select(c => new
        {
            c.Id, c.Code, c.Name, c.Phone, c.City, Type = c.Type,
            Group = c.CustomerGroup != null ? c.CustomerGroup.Name : null,
            Route = c.Route != null ? c.Route.Name : null,
            c.OutletChannel, VatNumber = c.VatNumber, CnicOrTaxNo = c.CnicOrTaxNo,
            c.CreditLimit, c.LoyaltyPoints, c.DiscountPct, c.IsActive
        }).ToListAsync(ctx.Ct);
        // Type becomes the enum's name. VatNumber is used as the tax id, and CnicOrTaxNo only when
        // VatNumber is null.
        return rows.ToDictionary(c => c.Id, c => new CustomerX(
            c.Id, c.Code, c.Name, c.Phone, c.City, c.Type.ToString(), c.Group, c.Route, c.OutletChannel,
            c.VatNumber ?? c.CnicOrTaxNo, c.CreditLimit, c.LoyaltyPoints, c.DiscountPct, c.IsActive));
    }
}
