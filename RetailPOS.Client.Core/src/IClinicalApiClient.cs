/*
 * Serves the clinical side of a visit. Vitals are saved and read per patient, with a take limit of
 * 20 by default. Tokens are issued to a patient for a doctor and worked through a dated queue.
 * Prescriptions are created, listed by date range, fetched, cancelled, dispensed and rendered into
 * a DocumentFileDto.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the clinic's vitals, token queue, prescriptions and dispensing, and patient history.</summary>
public interface IClinicalApiClient
{
    Task<int> SaveVitalsAsync(SaveVitalsDto dto, CancellationToken ct = default);
    Task<List<ClinicVitalsDto>> GetVitalsAsync(int patientId, int take = 20, CancellationToken ct = default);
    Task<ClinicTokenDto> IssueTokenAsync(int patientId, int doctorId, string? reason, CancellationToken ct = default);
    Task<List<ClinicTokenDto>> GetQueueAsync(DateTime date, int? doctorId = null, CancellationToken ct = default);
    /// <summary>
    /// The called token is nullable, so the caller must allow for none coming back;
    /// SetTokenStatusAsync takes the new status as a free string.
    /// </summary>
    Task<ClinicTokenDto?> CallNextAsync(int doctorId, CancellationToken ct = default);
    Task<ClinicTokenDto> SetTokenStatusAsync(int tokenId, string status, CancellationToken ct = default);
    Task<List<MedicineOptionDto>> SearchMedicinesAsync(string? text, int take = 30, CancellationToken ct = default);
    Task<RxDto> CreatePrescriptionAsync(CreateRxDto dto, CancellationToken ct = default);
    Task<List<RxListItemDto>> GetPrescriptionsAsync(DateTime fromDate, DateTime toDate, int? patientId = null, int? doctorId = null, CancellationToken ct = default);
    Task<RxDto> GetPrescriptionAsync(int id, CancellationToken ct = default);
    Task<RxDto> CancelPrescriptionAsync(int id, CancellationToken ct = default);
    Task<DispenseResultDto> DispenseAsync(DispenseRxDto dto, CancellationToken ct = default);
    /// <summary>
    /// Rendering needs the shop details, a language string and a words dictionary from the caller,
    /// the same trio the lab report calls take.
    /// </summary>
    Task<DocumentFileDto> RenderPrescriptionAsync(int id, BillShopDto shop, string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    Task<ClinicPatientHistoryDto?> GetPatientHistoryAsync(int patientId, CancellationToken ct = default);
}
