/*
 * Lets the print template designer reach the in-process print design service through its client
 * interface. Every method is a one-line pass-through that returns the service's task unchanged, so
 * results, cancellation and exceptions come straight from the service. None of the calls are
 * awaited here, and the adapter keeps no state beyond the service reference set in the
 * constructor.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Desktop direct-mode adapter for the PRINT TEMPLATE DESIGNER.
/// Forwards every call to the local <see cref="IPrintDesignService"/>.</summary>
public class DirectPrintDesignApiClient : IPrintDesignApiClient
{
    private readonly IPrintDesignService _service;

    public DirectPrintDesignApiClient(IPrintDesignService service)
    {
        _service = service;
    }

    /// <summary>
    /// A null documentType is forwarded as is; any filtering by document type happens in the
    /// service.
    /// </summary>
    public Task<List<PrintDesignSummaryDto>> ListAsync(string? documentType = null, CancellationToken ct = default)
        => _service.ListAsync(documentType, ct);

    public Task<PrintDesignDto?> GetAsync(int id, CancellationToken ct = default)
        => _service.GetAsync(id, ct);

    public Task<PrintDesignDto?> GetDefaultAsync(string documentType, CancellationToken ct = default)
        => _service.GetDefaultAsync(documentType, ct);

    public Task<int> SaveAsync(SavePrintDesignDto dto, CancellationToken ct = default)
        => _service.SaveAsync(dto, ct);

    public Task SetDefaultAsync(int id, CancellationToken ct = default)
        => _service.SetDefaultAsync(id, ct);

    public Task ClearDefaultAsync(string documentType, CancellationToken ct = default)
        => _service.ClearDefaultAsync(documentType, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);

    // Version history/restore
    public Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
        => _service.GetHistoryAsync(id, ct);

    /// <summary>
    /// Passes both the design id and the version number; the service picks the stored version to
    /// restore.
    /// </summary>
    public Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
        => _service.RestoreVersionAsync(id, version, ct);
}
