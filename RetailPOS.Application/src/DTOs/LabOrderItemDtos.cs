/*
 * Records carrying lab order data as plain values: one summary row per order, and one row per
 * ordered test with its result fields, range text and names.
 */
namespace RetailPOS.Application.DTOs;

public record LabOrderListItemDto(
    int Id, string OrderNo, DateTime OrderDate, int PatientId, string PatientName, string Mrn,
    string? ReferrerName, string Status, int TestCount, int ResultCount,
    string? SampleBarcode, string? VisitNo);

/// <summary>
/// As positional records, two instances compare equal when every listed value matches.
/// </summary>
public record LabOrderItemDto(
    int Id, int TestId, string TestName, string? TestNameArabic, string? TestNameUrdu,
    string Department, string SampleType, string ResultType, int DecimalPlaces, string? Unit,
    decimal? ResultValue, string? ResultText, string? Flag, string? RangeText, string? Remarks,
    int SortOrder, string? PanelName);
