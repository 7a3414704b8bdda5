/*
 * Records carrying sales scheme data, pairing a bought quantity and unit with a free quantity and
 * unit.
 */
using System.ComponentModel;
using FluentValidation;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// DefaultValue(true) on IsActive is only metadata; callers constructing the record must still pass
/// a value.
/// </summary>
public record UpsertSalesSchemeDto(
    string Name,
    int ProductId,
    decimal BuyQty,
    int BuyUnitId,
    decimal FreeQty,
    int FreeUnitId,
    bool RepeatForMultiples,
    DateTime? FromDate,
    DateTime? ToDate,
    [DefaultValue(true)] bool IsActive);

public record SchemeBonusDto(
    int? SchemeId,
    string SchemeName,
    decimal FreeQty,
    int FreeUnitId,
    string FreeUnitAbbreviation);
