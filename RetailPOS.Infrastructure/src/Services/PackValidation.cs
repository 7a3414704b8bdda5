/*
 * Checks a product's unit levels before saving and throws InvalidOperationException with a
 * user-facing message at the first rule broken. The checks run in a fixed order, so only the
 * earliest failure is reported.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services
{
    /// <summary>
    /// Save-time checks on a product's unit structure.
    /// </summary>
    public static class PackValidation
    {
        public const int MaxLevels = 4;

        public static void Validate(int baseUnitId, IReadOnlyList<ProductPackDto> packs)
        {
            // An empty list passes this check but fails the base-unit check below.
            if (packs.Count > MaxLevels)
                throw new InvalidOperationException($"A product can have at most {MaxLevels} unit levels (piece, pack, carton, pallet).");

            if (packs.Any(p => p.Factor <= 0))
                throw new InvalidOperationException("Every unit needs a quantity above zero.");

            var basePacks = packs.Where(p => p.UnitId == baseUnitId).ToList();
            // The base unit must appear exactly once, holding 1. For example, piece 1, pack 6 and
            // carton 24 passes.
            if (basePacks.Count != 1 || basePacks[0].Factor != 1)
                throw new InvalidOperationException("The structure must contain the product's base unit (piece) exactly once, holding 1.");

            if (packs.Select(p => p.UnitId).Distinct().Count() != packs.Count)
                throw new InvalidOperationException("Each unit can appear only once (use a different unit name for each level).");

            // Together with the base check, the base is the only level that can hold 1.
            if (packs.Where(p => p.UnitId != baseUnitId).Any(p => p.Factor <= 1))
                throw new InvalidOperationException("A pack, carton or pallet must hold more than one piece.");

            // Two levels that both hold 12 fail here.
            if (packs.Select(p => p.Factor).Distinct().Count() != packs.Count)
                throw new InvalidOperationException("Two units cannot hold the same quantity.");

            if (packs.Count(p => p.IsDefaultSalesUnit) > 1)
                throw new InvalidOperationException("Only one unit can be the default for sales.");
            if (packs.Count(p => p.IsDefaultPurchaseUnit) > 1)
                throw new InvalidOperationException("Only one unit can be the default for purchases.");

            // Barcodes are trimmed, and blank ones are ignored, so several units can have no
            // barcode. Duplicates are compared case-sensitively.
            var barcodes = packs.Select(p => p.Barcode?.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
            if (barcodes.Distinct().Count() != barcodes.Count)
                throw new InvalidOperationException("The same barcode is on two units of this product.");

            if (packs.Any(p => p.RetailPrice < 0 || p.WholesalePrice < 0 || p.SpecialPrice < 0))
                throw new InvalidOperationException("A price cannot be negative.");
        }
    }
}
