using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

// Read-only description of an importable module (columns, labels) for the UI.
public record MigrationModuleDto(
    string Key,
    int    Order,
    string Title,
    string Description,
    bool   SupportsUpdate,
    string AllowUnmatchedLabel,
    bool   IsHistorical,
    bool   HasDateFilter,
    IReadOnlyList<MigrationColumnDto> Columns,
    string? BusinessType = null);

/// <summary>
/// Describes one column of a module's layout. ExportOnly defaults to false, so a column built from
/// only the first three arguments is never marked export-only.
/// </summary>
public record MigrationColumnDto(string Name, bool Required, string Description, bool ExportOnly = false);

// User-chosen behaviour for a migration run.
public record MigrationOptionsDto(
    bool     UpdateExisting,
    bool     AllowUnmatched,
    DateTime OpeningDate);

// Progress of a running migration.
public record MigrationProgressDto(int Done, int Total);

// One evaluated row, for the result/preview grid.
public record MigrationPreviewRowDto(
    int    RowNumber,
    MigrationRowStatus Status,
    string Action,
    string Key,
    string Description,
    string Message);

// Result of a database upgrade step.
public record DatabaseUpgradeResultDto(bool Success, string Message);
