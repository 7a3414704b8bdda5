/*
 * Loads products for reports as flat ProductInfo rows, narrowed by the optional product, category
 * and brand filters in P and by whether services are wanted, then sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports
{
    internal sealed partial class ReportContext
    {
        public async Task<List<ProductInfo>> GetProductsDataAsync(bool includeServices)
        {
            // Rows are read without change tracking, since they are only copied into records.
            var products = Db.Products.AsNoTracking().AsQueryable();
            if (!includeServices) products = products.Where(p => !p.IsService);
            // Each set filter adds another condition, so filters combine as AND; with CategoryId 5
            // and BrandId 2, only products in both remain.
            if (P.ProductId.HasValue) { var pid = P.ProductId!.Value; products = products.Where(p => p.Id == pid); }
            if (P.CategoryId.HasValue) { var cid = P.CategoryId!.Value; products = products.Where(p => p.CategoryId == cid); }
            if (P.BrandId.HasValue) { var bid = P.BrandId!.Value; products = products.Where(p => p.BrandId == bid); }
            // A missing brand or unit becomes an empty string and a missing tax rate becomes 0.
            var list = await products
                .Select(p => new ProductInfo(
                    p.Id,
                    p.Code, p.Barcode, p.Name,
                    p.CategoryId, p.Category.Name,
                    p.BrandId, p.Brand != null ? p.Brand.Name : "",
                    p.BaseUnit != null ? p.BaseUnit.Abbreviation : "",
                    p.CostPrice, p.SalePrice, p.MinSalePrice,
                    p.ReorderLevel, p.MaxStockLevel, p.TaxRate != null ? p.TaxRate.Rate : 0,
                    p.IsService, p.IsActive, p.TracksBatches,
                    p.GenericName, p.Manufacturer, p.DrugSchedule, p.RequiresColdChain))
                .ToListAsync(Ct);
            // Sorting by name runs in memory after loading, using the default string comparer.
            return list.OrderBy(p => p.Name).ToList();
        }
    }
}
