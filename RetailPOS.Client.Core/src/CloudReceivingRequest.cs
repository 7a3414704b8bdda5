/*
 * Declares immutable positional records carrying delivery status and location updates, pending
 * sync entries and report JSON; each compares by value and holds no logic.
 */
namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Every field after Status is nullable, so a status-only update can be built with nulls.
/// </summary>
public record DeliveryLiveUpdateRequest(
    int DeliveryId,
    string Status,
    double? Latitude,
    double? Longitude,
    DateTime? CompletedAt,
    decimal? AmountCollected,
    string? CollectionPaymentMode,
    string? Notes,
    string? FailureReason);

public record DeliveryLiveEntryResponse(
    int DeliveryId,
    string Status,
    double? Latitude,
    double? Longitude,
    DateTime? LastLocationAt,
    DateTime? CompletedAt,
    decimal? AmountCollected,
    string? CollectionPaymentMode,
    string? Notes,
    string? FailureReason,
    DateTime UpdatedAt);

public record CloudPendingSyncEntry(
    int Id,
    string EntryType,
    string PayloadJson,
    DateTime SubmittedAt,
    string? SubmittedByLabel,
    string Status);

public record PublishReportRequest(string ReportJson);

public record ReportResponse(string ReportJson, DateTime? PublishedAt);
