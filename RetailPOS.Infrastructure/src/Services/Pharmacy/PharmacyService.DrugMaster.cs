/*
 * Imports a drug list into Products, one row per drug. Existing generics and categories are loaded
 * into dictionaries keyed by lowercase name, and the first active unit and tax rate are required
 * up front. For each row, the code picks cells by any of several header names and matches an
 * existing product by code, then barcode. It creates or updates the product and attaches a
 * category and generic, adding new ones to the dictionaries so later rows reuse them. All changes
 * are saved once at the end.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    /// <summary>
    /// Drug list import: one row a drug. A known drug (by code, then barcode) is refreshed when
    /// <paramref name="updateExisting"/> is on and skipped otherwise. The Category cell is the
    /// drug's category and its generic's therapeutic class.
    /// </summary>
    public async Task<ImportResultDto> ImportDrugMasterAsync(byte[] content, string fileName, bool updateExisting, int userId, CancellationToken ct = default)
    {
        var rows = ReadTable(content, fileName);
        // Grouping before ToDictionary keeps duplicate names in the database from throwing; the
        // first record of each name is used.
        var generics = (await _db.DrugGenerics.ToListAsync(ct))
            .GroupBy(g => g.Name.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        var categories = (await _db.Categories.ToListAsync(ct))
            .GroupBy(c => c.Name.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        // Without an active unit (or tax rate), the import throws before any row is read;
        // otherwise the one with the lowest Id is used.
        var unit = await _db.Units.Where(u => u.IsActive).OrderBy(u => u.Id).FirstOrDefaultAsync(ct)
                   ?? throw new InvalidOperationException("Set up a unit before importing drugs.");
        var tax = await _db.TaxRates.Where(t => t.IsActive).OrderBy(t => t.Id).FirstOrDefaultAsync(ct)
                  ?? throw new InvalidOperationException("Set up a tax rate before importing drugs.");
        int created = 0, updated = 0, skipped = 0; var problems = new List<string>();
        foreach (var (rn, cells) in rows)
        {
            var name = Pick(cells, "name", "drugname", "productname", "brandname", "medicine");
            // A row without a name is counted as skipped and reported.
            if (name == null) { skipped++; problems.Add($"Row {rn}: the drug name is needed."); continue; }
            var code = Pick(cells, "code", "itemcode", "productcode", "sku");
            var barcode = Pick(cells, "barcode", "gtin", "ean");
            // A code match wins; the barcode is tried only when no code was given or no product
            // has that code.
            var product = code != null ? await _db.Products.FirstOrDefaultAsync(p => p.Code == code, ct) : null;
            if (product == null && barcode != null)
                product = await _db.Products.FirstOrDefaultAsync(p => p.Barcode == barcode, ct);
            // A known drug skipped because updates are off is counted but not reported as a
            // problem.
            if (product != null && !updateExisting) { skipped++; continue; }

            var className = Pick(cells, "category", "class", "therapeuticclass");
            var genericName = Pick(cells, "generic", "genericname", "activeingredient", "ingredient");
            var scheduleCell = Pick(cells, "schedule", "drugschedule");
            var schedule = DrugSchedule.OTC;
            // Spaces are removed and case is ignored before parsing. A bad schedule skips the
            // whole row, and the product's schedule is written only when the cell is present.
            if (scheduleCell != null && !Enum.TryParse(scheduleCell.Replace(" ", ""), true, out schedule))
            { skipped++; problems.Add($"Row {rn}: '{scheduleCell}' is not a schedule."); continue; }

            if (product == null)
            {
                product = new Product
                {
                    Code = code ?? $"DRG-{await _db.Products.IgnoreQueryFilters().CountAsync(ct) + 1:00000}",
                    BaseUnitId = unit.Id, SalesUnitId = unit.Id, PurchaseUnitId = unit.Id,
                    TaxRateId = tax.Id, TracksBatches = true, IsActive = true,
                };
                _db.Products.Add(product);
                created++;
            }
            else updated++;

            // The name is always overwritten; each other field is replaced only when its cell
            // gives a value, otherwise the current value stays.
            product.Name = name;
            product.Barcode = barcode ?? product.Barcode;
            product.Strength = Pick(cells, "strength") ?? product.Strength;
            product.DosageForm = Pick(cells, "form", "dosageform") ?? product.DosageForm;
            product.Manufacturer = Pick(cells, "manufacturer", "company") ?? product.Manufacturer;
            product.RegistrationNo = Pick(cells, "registrationno", "regno", "registration") ?? product.RegistrationNo;
            if (scheduleCell != null) product.DrugSchedule = schedule;
            // When Number yields null for a price cell, the existing price is kept.
            product.SalePrice = Number(Pick(cells, "saleprice", "price", "retailprice")) ?? product.SalePrice;
            product.CostPrice = Number(Pick(cells, "costprice", "cost", "tradeprice")) ?? product.CostPrice;
            product.MaxRetailPrice = Number(Pick(cells, "mrp", "maxretailprice")) ?? product.MaxRetailPrice;

            // Rows without a Category cell go under "Medicines".
            var categoryName = className ?? "Medicines";
            if (!categories.TryGetValue(categoryName.ToLowerInvariant(), out var category))
            {
                // The new code follows the dictionary size, so with 12 categories known it is
                // CAT-013.
                category = new Category { Code = $"CAT-{categories.Count + 1:000}", Name = categoryName, IsActive = true };
                _db.Categories.Add(category);
                categories[categoryName.ToLowerInvariant()] = category;
            }
            product.Category = category;

            if (genericName != null)
            {
                if (!generics.TryGetValue(genericName.ToLowerInvariant(), out var generic))
                {
                    generic = new DrugGeneric { Name = genericName };
                    _db.DrugGenerics.Add(generic);
                    generics[genericName.ToLowerInvariant()] = generic;
                }
                // The row's category becomes the generic's therapeutic class only if the generic
                // has none yet.
                generic.TherapeuticClass ??= className;
                product.GenericName = genericName;
                product.DrugGeneric = generic;
            }
        }
        await _db.SaveChangesAsync(ct);
        // Only the first 200 problems are returned; the counts cover every row.
        return new ImportResultDto(created, updated, skipped, problems.Take(200).ToList());
    }
}
