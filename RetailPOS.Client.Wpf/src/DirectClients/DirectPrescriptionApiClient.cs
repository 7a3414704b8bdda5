/*
 * Adapts the prescription client interface to the in-process prescription service: the constructor
 * captures the service, and each method hands its arguments and cancellation token straight to the
 * matching service method. SearchAsync is the only method that does more than forward the call: it
 * awaits the service and copies the result into a List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Desktop direct-mode adapter for the PHARMACY module.
/// Forwards every call to the local <see cref="IPrescriptionService"/>.</summary>
public class DirectPrescriptionApiClient : IPrescriptionApiClient
{
    private readonly IPrescriptionService _service;

    public DirectPrescriptionApiClient(IPrescriptionService service)
    {
        _service = service;
    }

    public Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task<PrescriptionResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    /// <summary>
    /// Awaits the service, then copies the returned sequence into a new List to match the
    /// interface's List return type.
    /// </summary>
    public async Task<List<PrescriptionResultDto>> SearchAsync(string patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.SearchAsync(patientName, fromDate, toDate, ct)).ToList();

    public Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default)
        => _service.MarkLineDispensedAsync(dto, salesInvoiceId, ct);
}
