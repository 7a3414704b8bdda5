/*
 * Imports products in two steps: parse and validate the CSV into preview rows, then commit the
 * chosen rows; the template CSV is returned synchronously.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IProductImportApiClient
{
    Task<List<ProductImportPreviewRowDto>> ParseAndValidateAsync(string csvContent, CancellationToken ct = default);
    Task<ProductImportResultDto> CommitAsync(List<ProductImportRowDto> rows, CancellationToken ct = default);
    string BuildTemplateCsv();
}
