using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Clinic desk — vitals, today's token queue, and prescriptions that become a sale invoice. The
/// doctor is only the clinical author (patient, medicines, dosage); the pharmacist decides
/// billability (PriceCalculator, batch stock and substitution at dispensing) and captures the
/// prescribing authority bound to the invoice — the gate still applies, prescriber
/// ≠ permit signatory.
/// </summary>
public interface IClinicalService
{
    // -- vitals ---------------------------------------------------------
    Task<int> SaveVitalsAsync(SaveVitalsDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns the patient's recorded vitals. take defaults to 20 unless the caller passes another
    /// value.
    /// </summary>
    Task<IReadOnlyList<ClinicVitalsDto>> GetVitalsAsync(int patientId, int take = 20, CancellationToken ct = default);

    // -- token queue ----------------------------------------------------
    Task<ClinicTokenDto> IssueTokenAsync(int patientId, int doctorId, string reason, CancellationToken ct = default);
    /// <summary>Today's queue: Current first, then Waiting in token order, then engaged/closed.</summary>
    Task<IReadOnlyList<ClinicTokenDto>> GetQueueAsync(DateTime date, int? doctorId = null, CancellationToken ct = default);
    /// <summary>Closes the Current token (→ Completed) and activates this doctor's next Waiting one.</summary>
    Task<ClinicTokenDto> CallNextAsync(int doctorId, CancellationToken ct = default);
    /// <summary>
    /// Status is a plain string, so it has to name one of the queue states used above, such as
    /// Waiting, Current or Completed.
    /// </summary>
    Task<ClinicTokenDto> SetTokenStatusAsync(int tokenId, string status, CancellationToken ct = default);

    // -- prescriptions --------------------------------------------------
    Task<IReadOnlyList<MedicineOptionDto>> SearchMedicinesAsync(string text, int take = 30, CancellationToken ct = default);
    /// <summary>
    /// Creates the clinical record only. Billing, batch stock and the prescribing authority are
    /// settled later by DispenseAsync.
    /// </summary>
    Task<RxDto> CreatePrescriptionAsync(CreateRxDto dto, CancellationToken ct = default);
    /// <summary>
    /// The two dates bound the range. A null patientId or doctorId leaves that filter off, so
    /// passing neither lists every prescription in the range.
    /// </summary>
    Task<IReadOnlyList<RxListItemDto>> GetPrescriptionsAsync(
        DateTime fromDate, DateTime toDate, int? patientId = null, int? doctorId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the same RxDto shape as create and cancel, so one prescription view can be refreshed
    /// from any of them.
    /// </summary>
    Task<RxDto> GetPrescriptionAsync(int id, CancellationToken ct = default);
    /// <summary>Abandons an unfinished prescription — allowed only while nothing is dispensed.</summary>
    Task<RxDto> CancelPrescriptionAsync(int id, CancellationToken ct = default);

    /// <summary>Creates the pharmacy invoice from a prescription's lines (or a chosen subset):
    /// billability lock, batch stock, prescribing authority on the invoice, and a sale-kind
    /// prescription-gate review when needed.</summary>
    Task<DispenseResultDto> DispenseAsync(DispenseRxDto dto, CancellationToken ct = default);

    // -- printed prescription -------------------------------------------
    /// <summary>Renders the one-page prescription (PDF): shop header, patient, the
    /// prescriber and the medicine lines. <paramref name="shop"/>
    /// and <paramref name="words"/> come from the caller's current setups.</summary>
    Task<DocumentFileDto> RenderPrescriptionAsync(
        int id,
        BillShopDto shop,
        string language,
        IReadOnlyDictionary<string, string> words,
        CancellationToken ct = default);

    /// <summary>
    /// One patient's file for the doctor's consult window: allergy alert,
    /// recent vitals, clinical notes and every prescription for the patient, newest first;
    /// empty lists when there are none.
    /// </summary>
    Task<ClinicPatientHistoryDto> GetPatientHistoryAsync(int patientId, CancellationToken ct = default);
}
