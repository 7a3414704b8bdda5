/*
 * Describes migration import modules, their columns, and the options chosen for one import run.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// ExportOnly is optional, so callers passing only three arguments get false.
    /// </summary>
    public record MigrationColumnDto(
        string Name,
        bool Required,
        string Description,
        bool ExportOnly = false);

    public record MigrationModuleDto(
        string Key,
        int Order,
        string Title,
        string Description,
        bool SupportsUpdate,
        string AllowUnmatchedLabel,
        bool IsHistorical,
        bool HasDateFilter,
        IReadOnlyList<MigrationColumnDto> Columns);

    /// <summary>
    /// OpeningDate is a non-nullable DateTime, so every options instance carries a date and never
    /// null.
    /// </summary>
    public record MigrationOptionsDto(
        bool UpdateExisting,
        bool AllowUnmatched,
        DateTime OpeningDate);
}
