/*
 * Positional records holding clinic dashboard values; as records they are immutable and compare
 * equal when every field matches.
 */
namespace RetailPOS.Application.DTOs;

public record ClinicDoctorSettlementDto(int Id, string SettlementNo, int DoctorId, string DoctorName, DateTime FromDate,
    DateTime ToDate, decimal ShareBase, decimal Amount, string PaymentMode, DateTime PaidAt, string Notes);
public record ClinicTopRowDto(string Name, int Count, decimal Amount);
public record ClinicAttentionDto(string Kind, string Text, int Count, decimal Amount);
