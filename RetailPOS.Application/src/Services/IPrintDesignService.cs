using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services
{
    /// <summary>
    /// GetDefaultAsync returns a nullable design, so callers must handle a document type that has
    /// no default.
    /// </summary>
    public interface IPrintDesignService
    {
        Task<List<PrintDesignSummaryDto>> ListAsync(string? documentType = null, CancellationToken ct = default);
        Task<PrintDesignDto?> GetAsync(int id, CancellationToken ct = default);
        Task<PrintDesignDto?> GetDefaultAsync(string documentType, CancellationToken ct = default);

        /// <summary>Create (id=0) or update a design, snapshotting the previous JSON to history first.</summary>
        Task<int> SaveAsync(SavePrintDesignDto dto, CancellationToken ct = default);

        /// <summary>Mark this design as the default for its DocumentType (un-defaults others).</summary>
        Task SetDefaultAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// ClearDefaultAsync removes the default for a whole document type by name.
        /// SetDefaultAsync, by contrast, takes a design id.
        /// </summary>
        Task ClearDefaultAsync(string documentType, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);

        /// <summary>
        /// The version numbers listed here are the ones RestoreVersionAsync accepts, and they only
        /// apply to the same design id.
        /// </summary>
        Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
        Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);
    }
}
