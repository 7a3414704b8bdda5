/*
 * Immutable records that carry a customer's account statement for a date range: fuel fill-up
 * lines, payment lines, optional returns, and totals between opening and closing balances.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// SlipNo and IsEmergencyTransfer are optional and default to null and false.
/// </summary>
public record StatementFillUpLineDto(
    DateTime Date,
    string VehiclePlateNumber,
    string ProductName,
    string PumpName,
    decimal Liters,
    decimal UnitPrice,
    decimal Amount,
    string InvoiceNo,
    string? SlipNo = null,
    bool IsEmergencyTransfer = false);

/// <summary>
/// CustomerStatementDto also reuses this shape for its return lines.
/// </summary>
public record StatementPaymentLineDto(
    DateTime Date,
    string ReceiptNo,
    decimal Amount,
    string PaymentMode,
    string Reference);

/// <summary>
/// Returns defaults to null rather than an empty list, so readers must check it before iterating;
/// TotalReturns defaults to zero.
/// </summary>
public record CustomerStatementDto(
    int CustomerId,
    string CustomerName,
    string CustomerAddress,
    string CustomerPhone,
    DateTime FromDate,
    DateTime ToDate,
    decimal OpeningBalance,
    IReadOnlyList<StatementFillUpLineDto> FillUps,
    IReadOnlyList<StatementPaymentLineDto> Payments,
    decimal TotalFillUps,
    decimal TotalPayments,
    decimal ClosingBalance,
    IReadOnlyList<StatementPaymentLineDto>? Returns = null,
    decimal TotalReturns = 0m);
