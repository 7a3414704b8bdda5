using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Clinic services catalog. Every service is also saved as a product of its
/// own in the Clinic Services category, so it is sellable through the existing
/// product searches; the product's price is kept in step with the service's fee.
/// </summary>
public partial class ClinicService : IClinicService
{
    public async Task<int> SaveServiceAsync(UpsertClinicServiceDto dto, int userId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the service name.");
        if (dto.Price < 0) throw new InvalidOperationException("The price cannot be negative.");
        if (string.IsNullOrWhiteSpace(dto.Category)) throw new InvalidOperationException("Choose a category.");

        // Resolved once, before the branch, so both create and update use it.
        var taxRateId = dto.TaxRateId ?? await DefaultServiceTaxRateIdAsync(ct);

        ClinicServiceItem item;
        if (dto.Id == 0)
        {
            // The category every service shares.
            var cat = await _db.Categories.FirstOrDefaultAsync(c => c.Name == "Clinic Services", ct);
            if (cat is null)
            {
                // Including soft-deleted categories - a bare code could be
                // re-used by a deleted one.
                var code = "CLNSVC";
                var n = 2;
                // Tries CLNSVC, then CLNSVC2, CLNSVC3 and so on until no category has that code.
                while (await _db.Categories.IgnoreQueryFilters().AnyAsync(c => c.Code == code, ct))
                    code = "CLNSVC" + n++;
                cat = new Category { Code = code, Name = "Clinic Services", Description = "Clinic and laboratory services" };
                _db.Categories.Add(cat);
                await _db.SaveChangesAsync(ct);        // needed before the product's FK
            }

            // The lowest-Id unit serves as all three of the product's units.
            var unit = await _db.Units.AsNoTracking().OrderBy(u => u.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("No unit exists - add one under Products > Units first.");

            // Unique code - SVC-####.
            var productCode = Opt(dto.Code);
            if (productCode is null)
            {
                var seq = 1;
                do
                {
                    productCode = "SVC-" + seq.ToString("D4");
                    seq++;
                } while (await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.Code == productCode || p.Barcode == productCode, ct));
            }
            // A supplied code must not clash with any product's code or barcode, deleted ones
            // included.
            if (await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.Code == productCode || p.Barcode == productCode, ct))
                throw new InvalidOperationException($"Code {productCode} is already used by another product.");

            // Through ProductService: clinic services are sellable items.
            var productId = await _products.CreateAsync(new UpsertProductDto(
                productCode,
                productCode,
                dto.Name.Trim(),
                cat.Id,
                null,
                unit.Id,
                unit.Id,
                unit.Id,
                0,                                   // no goods change hands
                dto.Price,
                0,
                taxRateId,
                false,
                0,
                0,
                null,
                dto.IsActive,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                true,
                null,
                null,
                true), userId, ct);

            item = new ClinicServiceItem { ProductId = productId };
            _db.ClinicServiceItems.Add(item);
        }
        else
        {
            item = await _db.ClinicServiceItems.Include(s => s.Product).FirstOrDefaultAsync(s => s.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Service not found.");
            // Keep the product in step with the service.
            item.Product.Name = dto.Name.Trim();
            item.Product.SalePrice = dto.Price;
            item.Product.TaxRateId = taxRateId;
            item.Product.TaxRate = null;                    // EF keeps the stale object otherwise
            item.Product.IsActive = dto.IsActive;
        }
        item.Category = dto.Category.Trim();
        item.DoctorShareApplies = dto.DoctorShareApplies;
        item.IsActive = dto.IsActive;
        // Saved here so a new item has its Id before the panel-price rows refer to it.
        await _db.SaveChangesAsync(ct);

        // Per-panel-customer prices for this service.
        //
        // dto.PanelPrices may hold several rows for one panel customer;
        // collapse them here - last value wins.
        if (dto.PanelPrices is not null)
        {
            // Soft-deleted rows are loaded too, so a returning panel customer revives its old row
            // instead of gaining a second one.
            var existing = await _db.ClinicServicePanelPrices.IgnoreQueryFilters()
                .Where(p => p.ClinicServiceItemId == item.Id).ToListAsync(ct);
            // Negative prices are dropped before grouping, so "last value wins" means the last
            // non-negative one: rows 100 then -1 for one panel customer keep 100.
            var wanted = dto.PanelPrices.Where(p => p.Price >= 0)
                .GroupBy(p => p.PanelCustomerId).Select(g => g.Last()).ToList();
            // A null list leaves panel prices untouched; an empty list removes them all.
            foreach (var e in existing.Where(e => !wanted.Any(w => w.PanelCustomerId == e.PanelCustomerId)))
                _db.ClinicServicePanelPrices.Remove(e);
            foreach (var w in wanted)
            {
                var e = existing.FirstOrDefault(x => x.PanelCustomerId == w.PanelCustomerId);
                if (e is null) _db.ClinicServicePanelPrices.Add(new ClinicServicePanelPrice { ClinicServiceItemId = item.Id, PanelCustomerId = w.PanelCustomerId, Price = w.Price });
                else { e.Price = w.Price; e.IsDeleted = false; }
            }
            await _db.SaveChangesAsync(ct);
        }

        return item.Id;
    }
}
