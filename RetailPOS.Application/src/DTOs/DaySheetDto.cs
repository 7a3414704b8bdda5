/*
 * Immutable records carrying day-sheet data: voucher and tank-dip entries, and a template that
 * pairs nozzle rows with overlapping shift sessions.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Only Direction, Kind, PartyId and Amount are required; when the other arguments are omitted,
/// PaymentMode is "Cash" and the money account and notes are null.
/// </summary>
public record DaySheetVoucherDto(
    string Direction,
    string Kind,
    int PartyId,
    decimal Amount,
    string PaymentMode = "Cash",
    int? MoneyAccountId = null,
    string? Notes = null);

public record DaySheetDipDto(
    int TankId,
    decimal Liters,
    decimal? DipMm = null);

public record DaySheetTemplateDto(
    IReadOnlyList<DaySheetNozzleDto> Nozzles,
    IReadOnlyList<DaySheetShiftOverlapDto> Overlaps);

public record DaySheetNozzleDto(
    int NozzleId,
    string PumpName,
    string NozzleNumber,
    int ProductId,
    string ProductName,
    decimal SuggestedOpening,
    decimal Rate);

public record DaySheetShiftOverlapDto(
    int ShiftSessionId,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string UserName);
