/*
 * Declares the contract for moving module data through Excel: per-module templates and exports, a
 * preview step and a commit step over the same uploaded file bytes, and a report built from a
 * preview. It also covers browsing and deleting imported historical bills, ledger entries and
 * batches.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Excel template generation + preview/commit of a filled template, over the API.
/// </summary>
public interface IDataMigrationApiClient
{
    /// <summary>
    /// The module list and the template builder are synchronous, so they return without awaiting,
    /// unlike the calls that go to the server.
    /// </summary>
    IReadOnlyList<MigrationModuleDto> GetModules();
    byte[] BuildTemplate(string module);

    /// <summary>Current data of a module as an xlsx file.</summary>
    Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to, CancellationToken ct = default);
    Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content,
        MigrationOptionsDto options, CancellationToken ct = default);
    /// <summary>
    /// Takes the same arguments as PreviewAsync plus an optional progress sink. Progress comes
    /// after the cancellation token, so it must be passed by name when the token is left at its
    /// default.
    /// </summary>
    Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content,
        MigrationOptionsDto options, CancellationToken ct = default, IProgress<MigrationProgressDto>? progress = null);
    byte[] BuildReport(MigrationPreviewDto preview);

    // Historical records — browse / open / delete imported bills.
    Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales, DateTime? from, DateTime? to,
        string? text, CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales, int invoiceId,
        CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(DateTime? from, DateTime? to,
        string? text, CancellationToken ct = default);
    Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(CancellationToken ct = default);
    Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default);
}
