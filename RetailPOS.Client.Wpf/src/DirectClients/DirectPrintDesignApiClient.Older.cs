/*
 * Exposes print-design management by forwarding each call one-to-one to the injected print-design
 * service with the same arguments and token. That covers listing, per-document-type defaults,
 * saving, deletion, version history and restore. No method awaits or reshapes anything, so null
 * results and exceptions from the service reach the caller directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectPrintDesignApiClient : IPrintDesignApiClient
{
    private readonly IPrintDesignService _service;

    public DirectPrintDesignApiClient(IPrintDesignService service) => _service = service;

    /// <summary>
    /// A null documentType, which is the default, is passed on as null, so what an unfiltered list
    /// contains is up to the service.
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

    public Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
        => _service.GetHistoryAsync(id, ct);

    public Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
        => _service.RestoreVersionAsync(id, version, ct);
}
