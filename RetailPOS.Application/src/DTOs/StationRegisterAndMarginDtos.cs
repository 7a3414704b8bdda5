/*
 * Declares two positional records that only hold data: one for a station register entry being
 * saved, one for a monthly fuel margin row.
 */
using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Id, Kind, EntryDate and Title must be passed; every other field defaults to null, zero, false or
/// "Cash".
/// </summary>
public record SaveStationRegisterDto(int? Id, string Kind, DateTime EntryDate, string Title,
    string? RefNo = null, int? TankId = null, int? PumpId = null, int? NozzleId = null,
    int? UserId = null, decimal Amount = 0, decimal Quantity = 0, DateTime? DueDate = null,
    string? Status = null, string? Notes = null, string? PhotoPath = null, bool PostToAccounts = false,
    string PaymentMode = "Cash", int? MoneyAccountId = null);

/// <summary>
/// Nothing here derives Margin or MarginPerLiter; callers supply them.
/// </summary>
public record FuelMarginDto(int Year, int Month, string ProductName, decimal Liters, decimal Sales, decimal Cost, decimal Margin, decimal MarginPerLiter);
