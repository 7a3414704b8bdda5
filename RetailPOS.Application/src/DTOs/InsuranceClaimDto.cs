/*
 * Immutable records, compared by value, that carry pharmacy panel and insurance claim data.
 */
using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Read shape of a panel that adds CustomerName and Balance to the fields callers can set.
/// </summary>
public record PharmacyPanelDto(
    int Id,
    int CustomerId,
    string CustomerName,
    decimal DiscountPct,
    decimal CoPayPct,
    bool RequiresApprovalNo,
    string? Notes,
    bool IsActive,
    decimal Balance);

/// <summary>
/// Omits Id, CustomerName and Balance; IsActive is true when omitted.
/// </summary>
public record UpsertPharmacyPanelDto(
    int CustomerId,
    decimal DiscountPct,
    decimal CoPayPct,
    bool RequiresApprovalNo,
    string? Notes,
    bool IsActive = true);

/// <summary>
/// SubmittedAt, ClosedAt, ClaimReference, MemberNo and ApprovalNo are nullable and may be absent.
/// </summary>
public record InsuranceClaimDto(
    int SaleDetailId,
    int SalesInvoiceId,
    string InvoiceNo,
    DateTime InvoiceDate,
    int InsurerCustomerId,
    string InsurerName,
    string PatientName,
    string? MemberNo,
    string? ApprovalNo,
    decimal InvoiceTotal,
    decimal CoPayAmount,
    decimal ClaimAmount,
    string Status,
    string? ClaimReference,
    DateTime? SubmittedAt,
    DateTime? ClosedAt,
    decimal PaidAmount,
    string? Notes);
