using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Unified print-design service: designs per document type, each type with at most one default
/// design, plus version history.
/// </summary>
public interface IPrintDesignService
{
    /// <summary>
    /// List all designs, optionally filtered by document type.
    /// </summary>
    Task<List<PrintDesignSummaryDto>> ListAsync(string documentType = null, CancellationToken ct = default);

    /// <summary>
    /// Get a design's full definition, or null if it doesn't exist.
    /// </summary>
    Task<PrintDesignDto> GetAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Get the default design for a document type, or null if none exists yet.
    /// </summary>
    Task<PrintDesignDto> GetDefaultAsync(string documentType, CancellationToken ct = default);

    /// <summary>
    /// Create or replace a design's full definition. Returns the design's id.
    /// </summary>
    Task<int> SaveAsync(SavePrintDesignDto dto, CancellationToken ct = default);

    /// <summary>
    /// Mark a design as the default for its document type, clearing the previous default.
    /// </summary>
    Task SetDefaultAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Clear the default designation for a document type without deleting any design.
    /// </summary>
    Task ClearDefaultAsync(string documentType, CancellationToken ct = default);

    /// <summary>
    /// Delete a design.
    /// </summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Version history for one design.
    /// </summary>
    Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Restore a design to a previous version.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);
}
