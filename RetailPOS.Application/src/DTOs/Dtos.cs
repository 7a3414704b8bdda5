/*
 * Immutable records pairing a file name with PDF and per-page bytes, and a patient with clinic
 * lists.
 */
namespace RetailPOS.Application.DTOs;

public record DocumentFileDto(string FileName, byte[] Pdf, IReadOnlyList<byte[]> Pages);
public record ClinicPatientHistoryDto(ClinicPatientDto Patient, IReadOnlyList<ClinicVisitDto> Visits,
    IReadOnlyList<RxListItemDto> Prescriptions, IReadOnlyList<LabOrderListItemDto> LabOrders, IReadOnlyList<ClinicVitalsDto> Vitals);
