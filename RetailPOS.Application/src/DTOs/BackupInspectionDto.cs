/*
 * Immutable records carry backup data: a listed backup file, an inspection verdict with its errors
 * and warnings, content counts, and the outcome of a restore.
 */
namespace RetailPOS.Application.DTOs;

public record BackupFileDto(
    string FileName,
    string FullPath,
    DateTime CreatedAt,
    long FileSizeBytes);

public record BackupContentSummaryDto(
    int? SalesInvoices,
    DateTime? LastSaleAt,
    int? Products,
    int? Customers,
    int? OpenShifts);

/// <summary>
/// BackupContent and CurrentContent share one summary type, so backup and current counts line up
/// field by field.
/// </summary>
public record BackupInspectionDto(
    string FilePath,
    bool IsRestorable,
    string? Engine,
    DateTime? CreatedAt,
    long FileSizeBytes,
    string? SourceDatabaseName,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    BackupContentSummaryDto? BackupContent,
    BackupContentSummaryDto? CurrentContent);

public record RestoreResultDto(
    string? SafetyBackupPath,
    DateTime CompletedAt,
    string Message,
    bool RestartRequired);
