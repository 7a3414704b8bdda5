using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Source resolution for non-invoice entity types (payments, expenses,
/// journal, shifts, payroll). Each source returns a typed row set.
/// </summary>
internal static partial class StudioSources
{
    /// <summary>Customer receipt row: receipt number, date, party, payment
    /// mode with its reference and slip number, and the amount.</summary>
#if LEGACY_DUPLICATE // repeats PaymentRow of StudioSources.StockAndPartyRows.cs
    internal sealed record PaymentRow(
        string ReceiptNo, DateTime Date, string? Party, string? Phone,
        string Mode, string? Reference, string? SlipNo, decimal Amount);
#endif

    /// <summary>
    /// Expense row for the report designer: date, category, type, payee, description, payment mode
    /// and amount.
    /// </summary>
    internal sealed record ExpenseRow(
        DateTime Date, string Category, string Type, string? PaidTo, string? Description,
        string Mode, decimal Amount);

    /// <summary>
    /// Journal row wraps a whole journal line fact rather than copying its fields, so templates
    /// read them through L.
    /// </summary>
    internal sealed record JournalRow(RetailPOS.Infrastructure.Services.Reports.ReportContext.JournalLineFact L);

    /// <summary>
    /// Shift row: Expected and Counted are nullable, so a template can show them blank when no
    /// value is set.
    /// </summary>
    internal sealed record ShiftRow(
        int Id, string Terminal, string Cashier, DateTime OpenedAt, DateTime? ClosedAt,
        decimal OpeningCash, decimal? Expected, decimal? Counted, string Status);

    /// <summary>
    /// Payroll row: one employee's month with pay figures, status, paid date and attendance counts.
    /// </summary>
    internal sealed record PayrollRow(
        string Month, string Employee, string? Department, string? Designation,
        decimal Basic, decimal Allowances, decimal Deductions, decimal Net, string Status,
        DateTime? PaidDate, int Present, int Absent, int Leave);
}
