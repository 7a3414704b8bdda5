/*
 * Implements the data-migration client interface on top of an injected migration service. Modules,
 * templates and reports are returned synchronously, while export, preview, commit and the
 * historical lookups return the service's tasks. The expected flow for a file is to preview it
 * with a module and options, optionally build a report from that preview, and then commit the same
 * content. The two historical search methods also cap their results at a fixed 500 rows that
 * callers cannot change.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// DATA-4 — Serverless (Direct) implementation of IDataMigrationApiClient.
/// </summary>
public class DirectDataMigrationApiClient : IDataMigrationApiClient
{
    private readonly IDataMigrationService _service;

    public DirectDataMigrationApiClient(IDataMigrationService service) => _service = service;

    /// <summary>
    /// A synchronous pass-through; no task or cancellation token is involved.
    /// </summary>
    public IReadOnlyList<MigrationModuleDto> GetModules() => _service.GetModules();

    public byte[] BuildTemplate(string module) => _service.BuildTemplate(module);

    public Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to, CancellationToken ct = default)
        => _service.ExportAsync(module, from, to, ct);

    /// <summary>
    /// File name and content bytes go to the service unchanged; this class does not parse or check
    /// the file.
    /// </summary>
    public Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default)
        => _service.PreviewAsync(module, fileName, content, options, ct);

    /// <summary>
    /// The progress reporter comes after the cancellation token, in the same order as the service
    /// signature, and defaults to null when the caller supplies none.
    /// </summary>
    public Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content, MigrationOptionsDto options,
        CancellationToken ct = default, IProgress<MigrationProgressDto>? progress = null)
        => _service.CommitAsync(module, fileName, content, options, ct, progress);

    public byte[] BuildReport(MigrationPreviewDto preview) => _service.BuildReport(preview);

    /// <summary>
    /// The literal 500 is the row cap handed to the service, so a caller always gets at most what
    /// the service returns for 500, whatever the date range.
    /// </summary>
    public Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales, DateTime? from, DateTime? to, string? text, CancellationToken ct = default)
        => _service.SearchHistoricalInvoicesAsync(sales, from, to, text, 500, ct);

    public Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales, int invoiceId, CancellationToken ct = default)
        => _service.GetHistoricalInvoiceLinesAsync(sales, invoiceId, ct);

    /// <summary>
    /// Uses the same fixed 500-row cap as the invoice search.
    /// </summary>
    public Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(DateTime? from, DateTime? to, string? text, CancellationToken ct = default)
        => _service.SearchHistoricalLedgerAsync(from, to, text, 500, ct);

    public Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(CancellationToken ct = default)
        => _service.GetHistoricalBatchesAsync(ct);

    /// <summary>
    /// Returns the service's int result unchanged.
    /// </summary>
    public Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default)
        => _service.DeleteHistoricalBatchAsync(batchNo, ct);
}
