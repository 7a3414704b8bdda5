/*
 * Implements IDataMigrationApiClient by delegating to an IDataMigrationService in the same
 * process. Module listing, template building and report building run synchronously. Export,
 * preview, commit and the historical queries return the service's tasks directly. The two
 * historical search methods are the only ones that change the call, because they add a fixed
 * argument that the interface does not expose.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectDataMigrationApiClient : IDataMigrationApiClient
{
    private readonly IDataMigrationService _service;

    public DirectDataMigrationApiClient(IDataMigrationService service)
    {
        _service = service;
    }

    /// <summary>
    /// Synchronous pass-through with no task wrapping, so any exception from the service is thrown
    /// straight at the call site.
    /// </summary>
    public IReadOnlyList<MigrationModuleDto> GetModules() => _service.GetModules();

    public byte[] BuildTemplate(string module) => _service.BuildTemplate(module);

    public Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to, CancellationToken ct = default)
        => _service.ExportAsync(module, from, to, ct);

    /// <summary>
    /// Preview and commit take the same module, file name, bytes and options, so a caller can
    /// preview a file and then commit those same inputs.
    /// </summary>
    public Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default)
        => _service.PreviewAsync(module, fileName, content, options, ct);

    public Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default)
        => _service.CommitAsync(module, fileName, content, options, ct);

    public byte[] BuildReport(MigrationPreviewDto preview) => _service.BuildReport(preview);

    /// <summary>
    /// Passes the constant 500 to the service where the interface has no matching parameter, so
    /// every search from this client uses that same value. The ledger search below does the same.
    /// </summary>
    public Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales, DateTime? from, DateTime? to, string? text, CancellationToken ct = default)
        => _service.SearchHistoricalInvoicesAsync(sales, from, to, text, 500, ct);

    public Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales, int invoiceId, CancellationToken ct = default)
        => _service.GetHistoricalInvoiceLinesAsync(sales, invoiceId, ct);

    public Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(DateTime? from, DateTime? to, string? text, CancellationToken ct = default)
        => _service.SearchHistoricalLedgerAsync(from, to, text, 500, ct);

    public Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(CancellationToken ct = default)
        => _service.GetHistoricalBatchesAsync(ct);

    public Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default)
        => _service.DeleteHistoricalBatchAsync(batchNo, ct);
}
