/*
 * Immutable record carrying one lab order's header fields, patient details, workflow timestamps
 * and its items.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Nullable members may be absent; record equality compares the Items list by reference, not
/// element by element.
/// </summary>
public record LabOrderDetailDto(
    int Id,
    string OrderNo,
    string? SampleBarcode,
    DateTime OrderDate,
    string Status,
    int PatientId,
    string PatientName,
    string? Mrn,
    int? AgeYears,
    string? Gender,
    string? Phone,
    string? ReferrerName,
    string? VisitNo,
    DateTime? SampleCollectedAt,
    string? VerifiedByName,
    DateTime? VerifiedAt,
    DateTime? ReportSentAt,
    string? Notes,
    IReadOnlyList<LabOrderItemDto> Items);
