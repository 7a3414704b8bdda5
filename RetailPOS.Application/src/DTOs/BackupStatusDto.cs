/*
 * Immutable record of backup state: auto flag, last success and failure times, error, file and
 * staleness.
 */
namespace RetailPOS.Application.DTOs;

public record BackupStatusDto(bool AutoOn, DateTime? LastSuccess,
    DateTime? LastFailure, string? LastError, string? LastFile, bool Stale);
