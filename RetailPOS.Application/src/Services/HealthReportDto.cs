/*
 * Records for a health check: each item rates one area with a level and detail, beside database
 * facts, row counts and backup times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetailPOS.Application.Services;

public record HealthItemDto(string Area, HealthLevel Level, string Detail);

public record HealthReportDto(
    DateTime CheckedAt,
    IReadOnlyList<HealthItemDto> Items,
    string DatabaseKind,
    string ServerVersion,
    int? CompatibilityLevel,
    int Products,
    int SalesInvoices,
    DateTime? LastBackupUtc,
    DateTime? LastBackupFailedUtc,
    string? LastError)
{
    /// <summary>
    /// Worst is the largest level among the items by enum value; an empty list reports Ok.
    /// </summary>
    public HealthLevel Worst => Items.Count > 0 ? Items.Max(static i => i.Level) : HealthLevel.Ok;
}
