/*
 * Holds one audit log entry as a positional record.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// User fields and the old and new JSON may be null.
/// </summary>
public record AuditLogEntryDto(int Id, DateTime Timestamp, int? UserId, string? UserName, string Module, string Action, string RecordType, int RecordId, string? OldValuesJson, string? NewValuesJson);
