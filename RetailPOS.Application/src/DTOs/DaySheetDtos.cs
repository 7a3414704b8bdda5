/*
 * Immutable records describe one day sheet: times, attendant, cash figures and read-only lists of
 * nozzle readings, credit slips, own-use issues, card takings, vouchers and dips.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// CashCounted is nullable, so a sheet can carry no cash count.
/// </summary>
public record DaySheetDto(
    DateTime OpenedAt, DateTime ClosedAt, int AttendantUserId,
    decimal OpeningCash, decimal? CashCounted,
    IReadOnlyList<DaySheetReadingDto> Readings,
    IReadOnlyList<DaySheetSlipDto> Slips,
    IReadOnlyList<DaySheetOwnUseDto> OwnUses,
    IReadOnlyList<PaymentPartDto> CardTakings,
    IReadOnlyList<DaySheetVoucherDto> Vouchers,
    IReadOnlyList<DaySheetDipDto> Dips,
    string? Notes = null);

/// <summary>
/// TestLiters defaults to zero and Rate to null when omitted.
/// </summary>
public record DaySheetReadingDto(int NozzleId, decimal OpeningReading, decimal ClosingReading,
    decimal TestLiters = 0, decimal? Rate = null);

public record DaySheetSlipDto(int CreditVehicleId, int ProductId, decimal Liters, decimal Rate, string? SlipNo = null);

public record DaySheetOwnUseDto(int ProductId, decimal Liters, string IssuedTo);
