/*
 * Passes product CSV import work to the in-process import service. Raw CSV text is parsed and
 * validated into preview rows, which are copied into a new List. Rows handed to CommitAsync are
 * committed under the current session user, and the template CSV is built synchronously by the
 * service.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectProductImportApiClient : IProductImportApiClient
{
    private readonly IProductImportService _service;
    private readonly UserSessionService _session;

    public DirectProductImportApiClient(IProductImportService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<ProductImportPreviewRowDto>> ParseAndValidateAsync(string csvContent, CancellationToken ct = default)
    {
        var result = await _service.ParseAndValidateAsync(csvContent, ct);
        return result.ToList();
    }

    /// <summary>
    /// When the session has no user id, the commit is attributed to user id 1 instead.
    /// </summary>
    public Task<ProductImportResultDto> CommitAsync(List<ProductImportRowDto> rows, CancellationToken ct = default)
        => _service.CommitAsync(rows, _session.UserId ?? 1, ct);

    public string BuildTemplateCsv() => _service.BuildTemplateCsv();
}
