namespace RetailPOS.Infrastructure.Services.ReportStudio;

using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
#if LEGACY_DUPLICATE // another data model (paged studio product/customer queries); StudioSources.ProductMap.cs and StudioSources.CustomerMap.cs load the lookups
using StudioProduct = RetailPOS.Application.DTOs.StudioProducts.StudioProduct;
using StudioCustomer = RetailPOS.Application.DTOs.StudioCustomers.StudioCustomer;
#endif

/// <summary>
/// The data sources and their registries. The product and customer lookups (<see cref="ProductsAsync"/> and
/// <see cref="CustomersAsync"/>) are loaded once per engine and then shared by every section that needs them.
/// </summary>
internal static partial class StudioSources {
#if LEGACY_DUPLICATE // another data model (paged studio queries, repositories); LoadProductsAsync of StudioSources.ProductMap.cs and CustomerMapAsync of StudioSources.CustomerMap.cs load the lookups
    /// <summary>The aggregate the product lookup asks for.</summary>
    private const StudioAggregate ProductLookupAggregate = StudioAggregate.Avg;

    /// <summary>The load's product lookup, keyed by id — loaded once per engine, then shared by the line sources.</summary>
    internal static async Task<Dictionary<int, ProductX>> ProductsAsync(StudioLoadContext ctx)
    {
        // A cached map is returned as is; a load that started before another finished builds its
        // own map and then discards it.
        if (ctx.Products is not null) return ctx.Products;
        var products = new Dictionary<int, ProductX>();
        for (var page = 1; ; page++)
        {
            var query = new StudioProductsQuery
            {
                Page = page,
                PageSize = 500,
                SortCol = StudioProductSortCol.Id,
                SortAsc = true,
                Aggregate = ProductLookupAggregate,
            };
            // Pages are walked 500 rows at a time in ascending id order; a later row with the same
            // id overwrites the earlier one.
            var result = await ctx.Products2().Page(query);
            foreach (var p in result.Rows)
                products[p.ProductId] = new ProductX(
                    p.ProductId, p.Code, p.Barcode, p.Primary.Name, null, p.Primary.NameArabic, p.Primary.NameUrdu,
                    p.Category, p.Brand, ctx.UnitDisplay(p.Unit, p.SaleUnit), p.Generic, p.Manufacturer,
                    p.ScheduleCode, p.MrpBox, p.SalePrice, p.SaleTaxPercentage, p.Supplier, p.Serial, p.Batch,
                    p.PackBarcode, ctx.PackDisplay(p.ScheduleCode, p.Barcode, p.PackBarcode, p.Primary.Name));
            // Stops once the page returned reaches the reported page count, so an empty result
            // with zero total pages ends after one request.
            if (result.Page >= result.TotalPages) break;
        }
        // The first value set wins, so two loads that raced here agree on one map.
        Interlocked.CompareExchange(ref ctx.Products, products, null);
        // Reads the field back rather than returning the local map, so every caller gets whichever
        // map was stored first.
        return ctx.Products;
    }

    /// <summary>
    /// The load's customer lookup, keyed by id — loaded once per engine, then shared by the ledger's Customer column.
    /// </summary>
    internal static async Task<Dictionary<int, CustomerX>> CustomersAsync(StudioLoadContext ctx)
    {
        // Holds every customer matching the CustomerId filter, each read again through a
        // repository that ignores query filters.
        if (ctx.Customers is not null) return ctx.Customers;
        var map = new Dictionary<int, CustomerX>();
        for (var page = 1; ; page++)
        {
            var query = new StudioCustomersQuery
            {
                Page = page,
                PageSize = 500,
                SortCol = StudioCustomerSortCol.Id,
                SortAsc = true,
                CustomerId = ctx.Filter<int?>("CustomerId"),
            };
            var result = await ctx.Customers2().Page(query);
            foreach (var row in result.Rows)
            {
                var customer = await ctx.Repository<Customer>(q => q.IgnoreQueryFilters()).GetByIdAsync(row.Id);
                if (customer is null) continue;
                map[customer.Id] = new(customer.Id, customer.Code, customer.Name, customer.Email, customer.Phone, customer.Mobile,
                    customer.Address, customer.NationalId, customer.CustomerType, customer.CreditLimit, customer.CreditCheckBehaviour,
                    customer.Notes, ctx.Local(customer.Name, customer.NameArabic, customer.NameUrdu),
                    customer.NameArabic, customer.NameUrdu);
            }
            if (result.Page >= result.TotalPages) break;
        }
        // An empty map is still cached, so a load that found no customer is not queried again;
        // lookups for any id then miss.
        // The first value set wins, so two loads that raced here agree on one map.
        Interlocked.CompareExchange(ref ctx.Customers, map, null);
        // Reads the field back so a racing load's stored map is returned in place of this one.
        return ctx.Customers;
    }
#endif

    /// <summary>The product columns every line source shares.</summary>
    private static Src<T> ProductFields<T>(Src<T> s, Func<T, ProductX?> p, Func<T, string> local) where T : class => s
        .Text("Code", "Item", row => p(row)?.Code ?? "")
        .Text("Barcode", "Item", row => p(row)?.Barcode ?? "")
        .Text("Product", "Item", row => p(row)?.Name ?? "")
        .Text("ProductLocal", "Item", local)
        .Text("ProductArabic", "Item", row => p(row)?.NameArabic ?? "")
        .Text("ProductUrdu", "Item", row => p(row)?.NameUrdu ?? "")
        .Text("Category", "Item", row => p(row)?.Category ?? "")
        .Text("Brand", "Item", row => p(row)?.Brand ?? "")
        .Text("Unit", "Item", row => p(row)?.Unit ?? "")
        .Text("Generic", "Item", row => p(row)?.Generic ?? "")
        .Text("Manufacturer", "Item", row => p(row)?.Manufacturer ?? "")
        .Code("Schedule", "Item", row => p(row)?.Schedule.ToString() ?? "");

    /// <summary>The row's product's localized name, or "".</summary>
    private static string LocalName(StudioLoadContext ctx, ProductX? p) => p is null ? "" : ctx.Local(p.Name, p.NameArabic, p.NameUrdu);
}
