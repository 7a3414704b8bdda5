/*
 * Seeds and later removes a small demo data set: categories, brands, products with opening stock,
 * customers and suppliers, each with a code that starts with Prefix. SeedAsync picks one of two
 * built-in catalogs by the arabian flag and saves after each stage, so the next stage can read the
 * Ids of rows saved before it. ExistsAsync reports whether any prefixed product, customer or
 * supplier is present. RemoveAsync deletes prefixed rows that nothing else uses, and through
 * KeepAsync strips the prefix from rows still in use so they stay as ordinary records. Seeding
 * needs Pcs and Kg units, a warehouse, a supplier group and a 30-day payment term to exist
 * already.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Optional sample catalog for a quick demo.
/// </summary>
public static class DemoSampleData
{
    /// <summary>
    /// One catalog line. Weighed switches the product to the Kg unit instead of Pcs. An empty
    /// NameAr, as in every Pakistan line, leaves the product with only its English name.
    /// </summary>
    private sealed record Item(string NameEn, string NameAr, string Category, string? Brand, decimal Cost, decimal Price, bool Weighed = false);

    /// <summary>Saudi sample catalog — SAR.</summary>
    private static readonly Item[] Saudi =
    [
        new("Basmati Rice 5kg", "أرز بسمتي 5 كجم", "Groceries", null, 32m, 45m),
        new("Sunflower Oil 1.5L", "زيت دوار الشمس 1.5 لتر", "Groceries", null, 13m, 18m),
        new("Sugar 2kg", "سكر 2 كجم", "Groceries", null, 7m, 9.5m),
        new("Dates 1kg", "تمر 1 كجم", "Groceries", null, 18m, 25m, Weighed: true),
        new("Arabic Coffee 250g", "قهوة عربية 250 جم", "Beverages", null, 28m, 40m),
        new("Almarai Milk 1L", "حليب المراعي 1 لتر", "Beverages", "Almarai", 4.5m, 6.5m),
        new("Laban 1L", "لبن 1 لتر", "Beverages", "Almarai", 3.5m, 5m),
        new("Pepsi 330ml", "بيبسي 330 مل", "Beverages", null, 1.6m, 2.5m),
        new("Water 600ml", "مياه 600 مل", "Beverages", null, 0.6m, 1m),
        new("Lipton Tea 100 bags", "شاي ليبتون 100 كيس", "Beverages", "Lipton", 10m, 15m),
        new("Potato Chips 60g", "شيبس بطاطس 60 جم", "Snacks & Care", null, 1.8m, 3m),
        new("Tissues 200", "مناديل 200", "Snacks & Care", null, 4m, 6m),
        new("Dishwash Liquid 750ml", "سائل جلي 750 مل", "Snacks & Care", null, 6m, 9m)
    ];

    /// <summary>Pakistan sample catalog — PKR.</summary>
    private static readonly Item[] Pakistan =
    [
        new("Basmati Rice 5kg", "", "Groceries", null, 1800m, 2450m),
        new("Cooking Oil 1L", "", "Groceries", "Unilever", 280m, 375m),
        new("Sugar 1kg", "", "Groceries", null, 120m, 160m, Weighed: true),
        new("Wheat Flour 5kg", "", "Groceries", null, 650m, 780m),
        new("Nescafe Coffee 50g", "", "Beverages", "Nestle", 250m, 336m),
        new("Tea Supreme 250g", "", "Beverages", null, 145m, 189m),
        new("Milk Pack 1L", "", "Beverages", "Nestle", 230m, 290m),
        new("Cola 1.5L", "", "Beverages", null, 145m, 190m),
        new("Maggi Noodles 70g", "", "Snacks & Care", "Nestle", 50m, 63m),
        new("Biscuits Family Pack", "", "Snacks & Care", null, 90m, 120m),
        new("Bath Soap", "", "Snacks & Care", "Unilever", 95m, 125m),
        new("Eggs Dozen", "", "Groceries", null, 300m, 380m),
        new("Bread Large", "", "Groceries", null, 110m, 140m)
    ];

    /// <summary>
    /// Every code SeedAsync writes starts with this prefix. ExistsAsync and RemoveAsync find demo
    /// rows only by it, so rows seeded under a different prefix would not be found.
    /// </summary>
    public const string Prefix = "DEMO-";

    /// <summary>Seeds categories, brands, products (with opening stock), customers and suppliers.
    /// <paramref name="arabian"/> chooses the currency catalog (Saudi SAR vs Pakistan PKR).</summary>
    public static async Task SeedAsync(RetailPosDbContext db, bool arabian)
    {
        // FirstAsync throws when nothing matches, so a missing unit, warehouse, supplier group or
        // 30-day term stops seeding at that point.
        var unit = await db.Units.FirstAsync(u => u.Abbreviation == "Pcs");
        var kgUnit = await db.Units.FirstAsync(u => u.Abbreviation == "Kg");
        var warehouse = await db.Warehouses.FirstAsync();
        // Looks for the 15% rate in arabian mode and the 17% rate otherwise.
        var vat = await db.TaxRates.FirstOrDefaultAsync(t => t.Rate == (arabian ? 15m : 17m));
        // Only arabian mode creates a missing rate. It is saved at once so that vat.Id is
        // available when the products are built.
        if (vat == null && arabian)
        {
            vat = new TaxRate { Name = "VAT Standard (15%)", Rate = 15m, IsActive = true };
            db.TaxRates.Add(vat);
            await db.SaveChangesAsync();
        }
        // Used when the non-arabian mode finds no 17% rate: it takes the highest rate present, and
        // it throws if the table is empty.
        vat ??= await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();

        // Categories
        var cats = new Dictionary<string, Category>();
        var catNames = new[] { ("Groceries", "بقالة"), ("Beverages", "مشروبات"), ("Snacks & Care", "وجبات خفيفة ونظافة") };
        // The initializer sets Code before DisplayOrder = catCode++. For the first pair this gives
        // Code DEMO-CAT-1 and DisplayOrder 1, then catCode becomes 2.
        var catCode = 1;
        foreach (var (en, ar) in catNames)
        {
            var cat = new Category
            {
                Code = $"{Prefix}CAT-{catCode}",
                Name = arabian ? $"{en} - {ar}" : en,
                DisplayOrder = catCode++,
                IsActive = true
            };
            // Keyed by English name. Every Item.Category must match one of these three keys, or
            // the product loop throws KeyNotFoundException.
            cats[en] = cat;
            db.Categories.Add(cat);
        }
        await db.SaveChangesAsync();

        // Brands — derived from the chosen catalog
        var catalog = arabian ? Saudi : Pakistan;
        var brands = new Dictionary<string, Brand>();
        // Takes the distinct non-null brands in catalog order, which is two brands for each
        // catalog. Count is read before the insert, so the first brand gets DEMO-BRD-1 and
        // DisplayOrder 1.
        foreach (var brandName in catalog.Select(i => i.Brand).Where(b => b != null).Distinct()!)
        {
            var brand = new Brand { Code = $"{Prefix}BRD-{brands.Count + 1}", Name = brandName!, DisplayOrder = brands.Count + 1, IsActive = true };
            brands[brandName!] = brand;
            db.Brands.Add(brand);
        }
        await db.SaveChangesAsync();

        // Products
        var products = new List<Product>();
        // A 1-based position that feeds both the product code and the barcode.
        var i = 0;
        foreach (var it in catalog)
        {
            i++;
            // One unit serves as base, sales and purchase unit, so no unit conversion is involved.
            var u = it.Weighed ? kgUnit : unit;
            // For i = 3 in arabian mode this gives Code DEMO-P003 and Barcode
            // "628"+"9000000"+"03"+"0" = 6289000000030. MinSalePrice is cost plus 5%: a cost of 7
            // gives 7.35 and a cost of 1.6 gives 1.68.
            products.Add(new Product
            {
                Code = $"{Prefix}P{i:000}",
                Barcode = (arabian ? "628" : "896") + "9000000" + i.ToString("00") + "0",
                Name = arabian && it.NameAr.Length > 0 ? $"{it.NameEn} - {it.NameAr}" : it.NameEn,
                CategoryId = cats[it.Category].Id,
                BrandId = it.Brand != null ? brands[it.Brand].Id : null,
                BaseUnitId = u.Id,
                SalesUnitId = u.Id,
                PurchaseUnitId = u.Id,
                CostPrice = it.Cost,
                SalePrice = it.Price,
                MinSalePrice = Math.Round(it.Cost * 1.05m, 2),
                TaxRateId = vat.Id,
                ReorderLevel = 10,
                MaxStockLevel = 500,
                IsActive = true
            });
        }
        // Saved before the stock entries are written, because they use p.Id both as ProductId and
        // as ReferenceId.
        db.Products.AddRange(products);
        await db.SaveChangesAsync();

        // Opening stock
        foreach (var p in products)
        {
            // Each product starts with 100 base units valued at its cost. The OpeningBalance type
            // matters later: RemoveAsync does not count these entries as real use of the product.
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                ProductId = p.Id,
                WarehouseId = warehouse.Id,
                QuantityChangeBaseUnit = 100,
                UnitCostAtTransaction = p.CostPrice,
                ReferenceType = StockReferenceType.OpeningBalance,
                ReferenceId = p.Id,
                TransactionDate = DateTime.UtcNow
            });
        }
        await db.SaveChangesAsync();

        // Customers
        if (arabian)
        {
            // These codes are literal strings, but they still begin with Prefix, so ExistsAsync
            // and RemoveAsync match them.
            db.Customers.AddRange(
                new Customer { Code = "DEMO-C001", Name = "Al Noor Trading Est. - مؤسسة النور التجارية", Type = CustomerAccountType.Wholesale, Phone = "0501234567", City = "Riyadh", VatNumber = "399999999900003", Crn = "1010123456", BuildingNumber = "1234", District = "Olaya", PostalCode = "12211", AdditionalNumber = "5678", CreditLimit = 20000m, OpeningBalance = 0m, IsActive = true },
                new Customer { Code = "DEMO-C002", Name = "Mohammed Al Qahtani - محمد القحطاني", Type = CustomerAccountType.Retail, Phone = "0557654321", City = "Jeddah", CreditLimit = 5000m, OpeningBalance = 0m, IsActive = true },
                new Customer { Code = "DEMO-C003", Name = "Sara Al Otaibi - سارة العتيبي", Type = CustomerAccountType.Retail, Phone = "0533334444", City = "Dammam", CreditLimit = 3000m, OpeningBalance = 0m, IsActive = true }
            );
        }
        else
        {
            db.Customers.AddRange(
                new Customer { Code = "DEMO-C001", Name = "Ali Traders", Type = CustomerAccountType.Wholesale, Phone = "0321-1234567", City = "Lahore", CreditLimit = 200000m, OpeningBalance = 0m, IsActive = true },
                new Customer { Code = "DEMO-C002", Name = "Usman & Sons", Type = CustomerAccountType.Retail, Phone = "0300-1234567", City = "Karachi", CreditLimit = 50000m, OpeningBalance = 0m, IsActive = true },
                new Customer { Code = "DEMO-C003", Name = "Ayesha Store", Type = CustomerAccountType.Retail, Phone = "0333-7654321", City = "Islamabad", CreditLimit = 30000m, OpeningBalance = 0m, IsActive = true }
            );
        }

        // Suppliers
        var grp = await db.SupplierGroups.FirstAsync();
        // Requires a payment term of exactly 30 days. The supplier group is simply the first one
        // found.
        var term = await db.PaymentTerms.FirstAsync(t => t.Days == 30);
        var supplierSeeds = arabian
            ? new[] { ("Al Watania Foods - الوطنية للأغذية", "0112345678", "Riyadh"), ("Gulf Beverages - مشروبات الخليج", "0126543210", "Jeddah"), ("Najd Wholesale - نجد للجملة", "0138889999", "Dammam") }
            : new[] { ("Al-Fatah Traders", "0300-9876543", "Lahore"), ("Madina Traders", "0301-1234567", "Karachi"), ("Punjab Wholesale", "0302-5557777", "Faisalabad") };
        // Numbers the suppliers so they get the codes DEMO-S001 to DEMO-S003.
        var j = 0;
        foreach (var (name, phone, city) in supplierSeeds)
        {
            j++;
            db.Suppliers.Add(new Supplier
            {
                Code = $"{Prefix}S{j:000}",
                Name = name, Type = SupplierType.Local, SupplierGroupId = grp.Id,
                PaymentTermId = term.Id, Phone = phone, City = city,
                CreditLimit = arabian ? 50000m : 150000m, OpeningBalance = 0m, IsActive = true
            });
        }

        // Customers and suppliers are written together in this one save.
        await db.SaveChangesAsync();
    }

    /// <summary>True when any demo record exists (products, customers or suppliers).</summary>
    public static async Task<bool> ExistsAsync(RetailPosDbContext db) =>
        await db.Products.AnyAsync(p => p.Code.StartsWith(Prefix))
        || await db.Customers.AnyAsync(c => c.Code.StartsWith(Prefix))
        || await db.Suppliers.AnyAsync(s => s.Code.StartsWith(Prefix));

    /// <summary>
    /// Works in stages. Products go first, then customers and suppliers, and the save at the end of
    /// that stage comes before categories and brands are checked, so those checks see only the
    /// products that remain. Returns how many rows of each kind were removed and how many were
    /// kept.
    /// </summary>
    public static async Task<SampleRemovalResult> RemoveAsync(RetailPosDbContext db)
    {
        // Products still referenced by any posted transaction KEEP their row and just lose
        // their demo marker; unreferenced ones are removed together with their stock entries.
        var products = await db.Products.Where(p => p.Code.StartsWith(Prefix)).ToListAsync();
        var productsRemoved = 0;
        var productsKept = 0;
        foreach (var product in products)
        {
            // Opening-balance ledger entries are excluded because seeding creates them itself. Any
            // other ledger entry, or any invoice or return line, keeps the product.
            var referenced =
                await db.SalesInvoiceLines.AnyAsync(l => l.ProductId == product.Id)
                || await db.PurchaseInvoiceLines.AnyAsync(l => l.ProductId == product.Id)
                || await db.PurchaseReturnLines.AnyAsync(l => l.ProductId == product.Id)
                || await db.StockLedgerEntries.AnyAsync(e => e.ProductId == product.Id && e.ReferenceType != StockReferenceType.OpeningBalance);

            if (referenced)
            {
                // Renames the product, for example from DEMO-P003 to P003, or to P003-2 if P003 is
                // already taken.
                await KeepAsync(db, product, p => p.Code, (p, code) => p.Code = code,
                    code => db.Products.AnyAsync(p => p.Code == code));
                productsKept++;
                continue;
            }

            // At this point the only ledger entries for the product are opening-balance ones,
            // because any other entry would have marked it as referenced.
            var entries = await db.StockLedgerEntries.Where(e => e.ProductId == product.Id).ToListAsync();
            db.StockLedgerEntries.RemoveRange(entries);
            db.Products.Remove(product);
            productsRemoved++;
        }
        await db.SaveChangesAsync(); // flush children first so parents are removable below

        // Customers/suppliers with their own transactions are kept the same way.
        var customersRemoved = 0;
        var customersKept = 0;
        var customers = await db.Customers.Where(c => c.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var customer in customers)
        {
            // A customer counts as used if it has a sales invoice, a payment or a sales return.
            var referenced =
                await db.SalesInvoices.AnyAsync(i => i.CustomerId == customer.Id)
                || await db.CustomerPayments.AnyAsync(p => p.CustomerId == customer.Id)
                || await db.SalesReturns.AnyAsync(r => r.CustomerId == customer.Id);
            if (referenced)
            {
                await KeepAsync(db, customer, c => c.Code, (c, code) => c.Code = code,
                    code => db.Customers.AnyAsync(c => c.Code == code));
                customersKept++;
            }
            else
            {
                db.Customers.Remove(customer);
                customersRemoved++;
            }
        }

        var suppliersRemoved = 0;
        var suppliersKept = 0;
        var suppliers = await db.Suppliers.Where(s => s.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var supplier in suppliers)
        {
            // A supplier counts as used if it has a purchase invoice, a payment or a purchase
            // return.
            var referenced =
                await db.PurchaseInvoices.AnyAsync(i => i.SupplierId == supplier.Id)
                || await db.SupplierPayments.AnyAsync(p => p.SupplierId == supplier.Id)
                || await db.PurchaseReturns.AnyAsync(r => r.SupplierId == supplier.Id);
            if (referenced)
            {
                await KeepAsync(db, supplier, s => s.Code, (s, code) => s.Code = code,
                    code => db.Suppliers.AnyAsync(s => s.Code == code));
                suppliersKept++;
            }
            else
            {
                db.Suppliers.Remove(supplier);
                suppliersRemoved++;
            }
        }
        // Commits the customer and supplier changes.
        await db.SaveChangesAsync();

        // Categories/brands still used by a remaining product are kept as well.
        var cats = await db.Categories.Where(c => c.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var cat in cats)
        {
            // A category is kept if any remaining product uses it, whether that product is demo
            // data or not.
            if (await db.Products.AnyAsync(p => p.CategoryId == cat.Id))
                await KeepAsync(db, cat, c => c.Code, (c, code) => c.Code = code, code => db.Categories.AnyAsync(c => c.Code == code));
            else
                db.Categories.Remove(cat);
        }
        var brands = await db.Brands.Where(b => b.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var brand in brands)
        {
            // A brand follows the same rule: it is kept only while some remaining product still
            // points to it.
            if (await db.Products.AnyAsync(p => p.BrandId == brand.Id))
                await KeepAsync(db, brand, b => b.Code, (b, code) => b.Code = code, code => db.Brands.AnyAsync(b => b.Code == code));
            else
                db.Brands.Remove(brand);
        }
        // Writes the category and brand renames and removals in a single save.
        await db.SaveChangesAsync();

        // The arguments follow the constructor order: removed, then kept, for products, customers
        // and suppliers.
        return new SampleRemovalResult(productsRemoved, productsKept, customersRemoved, customersKept, suppliersRemoved, suppliersKept);
    }

    /// <summary>Strips the DEMO- prefix off a referenced demo record's code so it survives
    /// the cleanup as an ordinary record; a numeric suffix is appended when the stripped code
    /// is already taken.</summary>
    private static async Task KeepAsync<T>(RetailPosDbContext db, T entity, Func<T, string?> getCode, Action<T, string?> setCode, Func<string?, Task<bool>> exists)
    {
        // Cuts off the first Prefix.Length (5) characters, so DEMO-CAT-2 becomes CAT-2. The caller
        // only passes entities whose code starts with Prefix.
        var code = getCode(entity)![Prefix.Length..];
        var candidate = code;
        var i = 2;
        // Tries the bare code first, then code-2, code-3 and so on. For example, if P003 and
        // P003-2 both exist, the result is P003-3. The exists callback queries the database.
        while (await exists(candidate))
        {
            candidate = $"{code}-{i}";
            i++;
        }
        // Only changes the tracked entity. The caller's next SaveChangesAsync writes the new code.
        setCode(entity, candidate);
    }
}
