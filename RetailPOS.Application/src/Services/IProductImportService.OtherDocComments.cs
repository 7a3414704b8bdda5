using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Bulk product import. CSV, two-phase: preview/validate without
/// saving, then commit.
/// </summary>
public interface IProductImportService
{
    /// <summary>Parses and validates without saving.</summary>
    Task<IReadOnlyList<ProductImportPreviewRowDto>> ParseAndValidateAsync(string csvContent, CancellationToken ct = default);

    /// <summary>Writes the given, user-reviewed rows.</summary>
    Task<ProductImportResultDto> CommitAsync(IReadOnlyList<ProductImportRowDto> rows, int createdByUserId, CancellationToken ct = default);

    /// <summary>CSV template, as a string.</summary>
    string BuildTemplateCsv();
}
