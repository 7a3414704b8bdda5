/*
 * Immutable audit log entry; the user fields and the old/new JSON value snapshots are nullable.
 */
namespace RetailPOS.Application.DTOs;

public record AuditLogEntryDto(
    int Id, DateTime Timestamp,
    int? UserId, string? UserName,
    string Module, string Action,
    string RecordType, int RecordId,
    string? OldValuesJson, string? NewValuesJson);
