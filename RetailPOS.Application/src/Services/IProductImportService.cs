using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services
{
    /// <summary>Bulk product import for POS vendors. Parse + validate (no writes), then commit.</summary>
    public interface IProductImportService
    {
        /// <summary>Parse raw CSV into flat rows and validate, without writing. Returns
        /// every row with its messages so the vendor can fix problems before committing.</summary>
        Task<IReadOnlyList<ProductImportPreviewRowDto>> ParseAndValidateAsync(string csvContent, CancellationToken ct = default);

        /// <summary>Write the accepted (valid) rows. Brands/categories/departments/unit-configs
        /// the vendor named are created if missing. Valid rows are imported even if others failed.</summary>
        Task<ProductImportResultDto> CommitAsync(IReadOnlyList<ProductImportRowDto> rows, int createdByUserId, CancellationToken ct = default);

        /// <summary>A CSV template (header + two worked example rows) the vendor fills in.</summary>
        string BuildTemplateCsv();
    }
}
