/*
 * Implements the clinical client interface by passing vitals, queue-token, prescription and
 * patient-history calls straight to an injected clinical service. Each method forwards its
 * arguments and cancellation token unchanged. Sequence results are awaited and turned into Lists,
 * and all other results are returned as the service's own task.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Serverless (Direct) implementation of IClinicalApiClient.
/// </summary>
public class DirectClinicalApiClient : IClinicalApiClient
{
    /// <summary>
    /// The only field; every method calls through it.
    /// </summary>
    private readonly IClinicalService _service;

    public DirectClinicalApiClient(IClinicalService service) { _service = service; }

    public Task<int> SaveVitalsAsync(SaveVitalsDto dto, CancellationToken ct = default)
        => _service.SaveVitalsAsync(dto, ct);

    /// <summary>
    /// take defaults to 20 here and is forwarded as is, so the service decides which readings make
    /// up those 20.
    /// </summary>
    public async Task<List<ClinicVitalsDto>> GetVitalsAsync(int patientId, int take = 20, CancellationToken ct = default)
        => (await _service.GetVitalsAsync(patientId, take, ct)).ToList();

    public Task<ClinicTokenDto> IssueTokenAsync(int patientId, int doctorId, string? reason, CancellationToken ct = default)
        => _service.IssueTokenAsync(patientId, doctorId, reason, ct);

    /// <summary>
    /// A null doctorId is passed on as null; whether that means all doctors is decided by the
    /// service.
    /// </summary>
    public async Task<List<ClinicTokenDto>> GetQueueAsync(DateTime date, int? doctorId = null, CancellationToken ct = default)
        => (await _service.GetQueueAsync(date, doctorId, ct)).ToList();

    /// <summary>
    /// The nullable result lets the service report that there is no next token; that null goes back
    /// to the caller unchanged.
    /// </summary>
    public Task<ClinicTokenDto?> CallNextAsync(int doctorId, CancellationToken ct = default)
        => _service.CallNextAsync(doctorId, ct);

    public Task<ClinicTokenDto> SetTokenStatusAsync(int tokenId, string status, CancellationToken ct = default)
        => _service.SetTokenStatusAsync(tokenId, status, ct);

    /// <summary>
    /// The default of 30 results differs from the 50 used for patient search in the clinic client;
    /// both are passed on without change.
    /// </summary>
    public async Task<List<MedicineOptionDto>> SearchMedicinesAsync(string? text, int take = 30, CancellationToken ct = default)
        => (await _service.SearchMedicinesAsync(text, take, ct)).ToList();

    public Task<RxDto> CreatePrescriptionAsync(CreateRxDto dto, CancellationToken ct = default)
        => _service.CreatePrescriptionAsync(dto, ct);

    public async Task<List<RxListItemDto>> GetPrescriptionsAsync(DateTime fromDate, DateTime toDate, int? patientId = null,
        int? doctorId = null, CancellationToken ct = default)
        => (await _service.GetPrescriptionsAsync(fromDate, toDate, patientId, doctorId, ct)).ToList();

    public Task<RxDto> GetPrescriptionAsync(int id, CancellationToken ct = default)
        => _service.GetPrescriptionAsync(id, ct);

    public Task<RxDto> CancelPrescriptionAsync(int id, CancellationToken ct = default)
        => _service.CancelPrescriptionAsync(id, ct);

    public Task<DispenseResultDto> DispenseAsync(DispenseRxDto dto, CancellationToken ct = default)
        => _service.DispenseAsync(dto, ct);

    /// <summary>
    /// Shop details, language and the word dictionary are handed over exactly as given; this class
    /// builds no labels of its own.
    /// </summary>
    public Task<DocumentFileDto> RenderPrescriptionAsync(int id, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
        => _service.RenderPrescriptionAsync(id, shop, language, words, ct);

    public Task<ClinicPatientHistoryDto?> GetPatientHistoryAsync(int patientId, CancellationToken ct = default)
        => _service.GetPatientHistoryAsync(patientId, ct);
}
