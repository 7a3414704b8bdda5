using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Excel master-data migration. Flow: <see cref="PreviewAsync"/> parses + validates +
/// builds the preview (nothing is written); the UI then confirms and calls
/// <see cref="CommitAsync"/>, which re-parses the same bytes and imports per the options.
/// </summary>
public interface IDataMigrationService
{
    /// <summary>
    /// Lists the modules. The module string passed to the other methods is expected to name one of
    /// these.
    /// </summary>
    IReadOnlyList<MigrationModuleDto> GetModules();

    /// <summary>Fields-only empty workbook.</summary>
    byte[] BuildTemplate(string module);

    /// <summary>Export the module's rows for <paramref name="from"/>..<paramref name="to"/>;
    /// both <c>null</c> = all rows.</summary>
    Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to, CancellationToken ct = default);

    /// <summary>
    /// Nothing is written here. CommitAsync parses the file again, so pass it the same module,
    /// bytes and options that this preview used.
    /// </summary>
    Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default);

    /// <summary>
    /// progress comes after the cancellation token and defaults to null, so a caller passing it
    /// must either name it or also supply ct.
    /// </summary>
    Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default, IProgress<MigrationProgressDto> progress = null);

    /// <summary>Report sheet (Excel download) from a preview.</summary>
    byte[] BuildReport(MigrationPreviewDto preview);

    // ----- Historical invoice ledger -----

    /// <summary>Search over historical sales or purchases with date-range and free-text filters.</summary>
    Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales, DateTime? from, DateTime? to, string text, int maxRows = 500, CancellationToken ct = default);

    /// <summary>Line items of one historical invoice.</summary>
    Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales, int invoiceId, CancellationToken ct = default);

    /// <summary>Search over the historical customer/supplier account journal.</summary>
    Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(DateTime? from, DateTime? to, string text, int maxRows = 500, CancellationToken ct = default);

    Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(CancellationToken ct = default);

    /// <summary>Delete one historical import batch so it can be re-imported cleanly.</summary>
    Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default);
}
