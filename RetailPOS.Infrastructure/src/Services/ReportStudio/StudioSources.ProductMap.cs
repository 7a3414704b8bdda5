using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    /// <summary>
    /// Internal product projection carrying both the column data and the
    /// EF‑translatable extras the computed columns need.
    /// </summary>
#if LEGACY_DUPLICATE // another version of ProductX (CostPrice/SalePrice names); the record in StudioSources.Dimensions.cs is what the sources read (P.Cost, P.Price)
    internal sealed record ProductX(
        int Id, string? Code, string? Barcode,
        string? Name, string? NameArabic, string? NameUrdu,
        string? Category, string? Brand, string? Unit,
        string? GenericName, string? Manufacturer,
        Domain.Enums.DrugSchedule DrugSchedule,
        decimal CostPrice, decimal SalePrice, decimal MinPrice,
        decimal ReorderLevel, decimal MaxLevel, decimal TaxRate,
        bool Active, bool Service, bool Batches, bool Cold);
#endif

    /// <summary>
    /// Loads every product in one untracked query into a dictionary keyed by Id, which is unique,
    /// so ToDictionaryAsync never meets a duplicate key. Missing category, brand or unit become
    /// empty strings and a missing tax rate becomes 0m; the null checks are written as conditionals
    /// so EF can translate them into the SQL projection. An empty table yields an empty dictionary.
    /// </summary>
    public static async Task<Dictionary<int, ProductX>> LoadProductsAsync(StudioLoadContext ctx)
        => await ctx.Db.Products.AsNoTracking()
            .Select(p => new ProductX(
                p.Id, p.Code, p.Barcode,
                p.Name, p.NameArabic, p.NameUrdu,
                p.Category != null ? p.Category.Name : "",
                p.Brand != null ? p.Brand.Name : "",
                p.BaseUnit != null ? p.BaseUnit.Abbreviation : "",
                p.GenericName, p.Manufacturer, p.DrugSchedule,
                p.CostPrice, p.SalePrice, p.MinSalePrice,
                p.ReorderLevel, p.MaxStockLevel,
                p.TaxRate != null ? p.TaxRate.Rate : 0m,
                p.IsActive, p.IsService, p.TracksBatches, p.RequiresColdChain))
            .ToDictionaryAsync(p => p.Id, ctx.Ct);
}
