/*
 * Stores print designs per document type, with one default design per type, a version history for
 * each design and restore by version number.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPrintDesignApiClient
{
    Task<List<PrintDesignSummaryDto>> ListAsync(string? documentType = null, CancellationToken ct = default);
    Task<PrintDesignDto?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a document type may have no default design.
    /// </summary>
    Task<PrintDesignDto?> GetDefaultAsync(string documentType, CancellationToken ct = default);
    Task<int> SaveAsync(SavePrintDesignDto dto, CancellationToken ct = default);
    Task SetDefaultAsync(int id, CancellationToken ct = default);
    Task ClearDefaultAsync(string documentType, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Takes a version number for the same design id, as listed by GetHistoryAsync.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);
}
