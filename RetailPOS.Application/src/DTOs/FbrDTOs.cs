namespace RetailPOS.Application.DTOs;

// ══════════════════════════════════════════════════════════════════════════
//  CREDIT NOTE — PRINT DTO
// ══════════════════════════════════════════════════════════════════════════

/// <summary>Full data for credit note print receipt.</summary>
public record CreditNotePrintDto(
    int    Id,
    string ReturnNo,
    DateTime ReturnDate,
    string ApprovalStatus,
    int    OriginalInvoiceId,
    string OriginalInvoiceNo,
    DateTime OriginalInvoiceDate,
    string? OriginalZatcaUuid,
    int    CustomerId,
    string? CustomerName,
    string RefundMode,
    decimal RefundAmount,
    string? Notes,
    string? ZatcaUuid,
    string? ZatcaQrBase64,
    string? ZatcaStatus,
    int?    ZatcaIcv,
    bool   IsStandard,
    IReadOnlyList<CreditNotePrintLineDto> Lines);

// ══════════════════════════════════════════════════════════════════════════
//  SALES RETURN (list view)
// ══════════════════════════════════════════════════════════════════════════

public record SalesReturnSummaryDto(
    int    Id,
    string ReturnNo,
    DateTime ReturnDate,
    decimal RefundAmount,
    string RefundMode);

// ══════════════════════════════════════════════════════════════════════════
//  ACCOUNT STATEMENT
// ══════════════════════════════════════════════════════════════════════════

public record AccountStatementLineDto(
    DateTime Date,
    string Reference,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal Balance);
