/*
 * Serves prescription calls in-process by handing each request and its cancellation token to the
 * injected prescription service and returning that service's task as it is. Only SearchAsync
 * awaits, because the service's search result must be copied into a new List to match the client
 * interface's return type.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectPrescriptionApiClient : IPrescriptionApiClient
{
    private readonly IPrescriptionService _service;

    public DirectPrescriptionApiClient(IPrescriptionService service) => _service = service;

    public Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task<PrescriptionResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public async Task<List<PrescriptionResultDto>> SearchAsync(string? patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The patient name may be null and both dates pass through unchanged, so any name or
        // date-range rule belongs to the service.
        var result = await _service.SearchAsync(patientName, fromDate, toDate, ct);
        return result.ToList();
    }

    public Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default)
        => _service.MarkLineDispensedAsync(dto, salesInvoiceId, ct);
}
