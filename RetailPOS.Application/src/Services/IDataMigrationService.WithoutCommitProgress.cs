using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Moving data in and out of the shop: templates, export, a preview of what an import
/// would do, the import itself, and imported history.
/// </summary>
public interface IDataMigrationService
{
    /// <summary>
    /// Lists the modules that can be exported or imported; each name is the module key used by the
    /// other methods.
    /// </summary>
    IReadOnlyList<MigrationModuleDto> GetModules();
    /// <summary>
    /// An empty file in the layout the import expects for this module.
    /// </summary>
    byte[] BuildTemplate(string module);

    /// <summary>
    /// The module's own data, for the period the user picked.
    /// </summary>
    Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to, CancellationToken ct = default);
    /// <summary>
    /// Reads the file and checks each row without saving anything; CommitAsync takes the same
    /// arguments and saves.
    /// </summary>
    Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default);
    /// <summary>
    /// Saves the rows from the file; it takes the same file and options as the preview.
    /// </summary>
    Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content, MigrationOptionsDto options, CancellationToken ct = default);
    /// <summary>
    /// A downloadable report of the preview's row results.
    /// </summary>
    byte[] BuildReport(MigrationPreviewDto preview);

    /// <summary>
    /// sales picks sales invoices over purchase ones; at most maxRows rows, 500 by default.
    /// </summary>
    Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales, DateTime? from, DateTime? to, string? text, int maxRows = 500, CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales, int invoiceId, CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(DateTime? from, DateTime? to, string? text, int maxRows = 500, CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns how many records were removed for that batch.
    /// </summary>
    Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default);
}
