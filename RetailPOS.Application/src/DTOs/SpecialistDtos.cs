/*
 * Immutable positional records that carry data for track-and-trace events, import outcomes and
 * drug interactions, with value-based equality and no behaviour of their own.
 */
namespace RetailPOS.Application.DTOs;

// ──────────── Track & Trace ────────────
public record TrackTraceEventDto(int Id, string Authority, string EventType,
    DateTime OccurredAt, string? ProductName, string? Gtin, string? SerialNo,
    string? BatchNo, DateTime? ExpiryDate, string DocumentNo, string Status,
    int Attempts, string? LastError, string? AuthorityReference, DateTime? SentAt);
/// <summary>
/// One instance covers a whole batch of event IDs under a single authority reference; Failed and
/// Error default to false and null, so a success report can omit them.
/// </summary>
public record MarkTrackTraceSentDto(IReadOnlyList<int> EventIds, string AuthorityReference, bool Failed = false, string? Error = null);

// ──────────── Import / Export ────────────
public record ImportResultDto(int Created, int Updated, int Skipped, IReadOnlyList<string> Problems);

// ──────────── Drug interactions ────────────
public record DrugInteractionDto(int Id, int GenericAId, string GenericA, int GenericBId,
    string GenericB, string Severity, string? Description, string? Source, bool IsActive);
