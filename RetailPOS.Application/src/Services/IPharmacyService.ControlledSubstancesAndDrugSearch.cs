namespace RetailPOS.Application.Services;

using RetailPOS.Application.DTOs;

/// <summary>
/// In GetAlternativesAsync, a warehouseId of 0 totals stock across every warehouse, and any other
/// value counts only that warehouse. When the product has a DrugGenericId, items matched only by
/// GenericName are still listed but flagged as not the same generic.
/// </summary>
public interface IPharmacyService
{
    Task<IReadOnlyList<ControlledSubstanceEntryDto>> GetControlledSubstanceForProductAsync(
        int productId, DateTime? fromUtc = null, DateTime? toUtc = null, CancellationToken ct = default);

    Task<bool> IsControlledSubstanceAsync(int productId, CancellationToken ct = default);

    Task<IReadOnlyList<PharmacyBatchOptionDto>> GetSellableBatchesAsync(
        int productId, CancellationToken ct = default);

    Task<DrugResponse?> GetDrugInfoAsync(int productId, CancellationToken ct = default);

    Task<IReadOnlyList<DrugSearchResultDto>?> SearchDrugsAsync(
        string query, CancellationToken ct = default);

    /// <summary>
    /// BACKLOG-1159 — same-molecule alternatives for medication substitution.
    /// Groups by `DrugGenericId` when the product has one assigned; otherwise
    /// falls back to normalized `GenericName` equality. Excludes the input
    /// product, services, and inactive items. Ordered same-strength-first →
    /// in-stock → price → name. Empty list when nothing matches or the
    /// product isn't found.
    /// </summary>
    Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(
        int productId, int warehouseId, CancellationToken ct = default);

    Task<IReadOnlyList<DrugDuplicateMatchDto>> FindDuplicatesAsync(
        int productId, CancellationToken ct = default);
}
