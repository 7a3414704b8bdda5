/*
 * Immutable records carry purchase return data: a short summary per return, and a fuller result
 * that adds the supplier and returned lines.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

public record PurchaseReturnSummaryDto(
    int Id,
    string ReturnNo,
    DateTime ReturnDate,
    decimal RefundAmount,
    string RefundMode,
    string? ReturnReason);

/// <summary>
/// Unlike the summary, this has no reason field, but adds a nullable supplier name and the per-line
/// results.
/// </summary>
public record PurchaseReturnResultDto(
    int Id,
    string ReturnNo,
    DateTime ReturnDate,
    string? SupplierName,
    decimal RefundAmount,
    string RefundMode,
    IReadOnlyList<PurchaseReturnLineResultDto> Lines);
