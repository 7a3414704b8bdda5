using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    // ─────────────────────────────────────────────────────────────────────
    //  Statement of Accounts / Income Statement / Balance Sheet
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>One customer summary row (grouped summary view).</summary>
    public record StatementSummaryRowDto(
        int     CustomerId,
        string  CustomerName,
        decimal OpeningBalance,
        decimal TotalFillUps,
        decimal TotalPayments,
        decimal ClosingBalance);

    /// <summary>A single statement row, optionally with child rows.</summary>
    public record StatementNodeDto(
        string  Key,
        string  Code,
        string  Name,
        decimal Amount,
        decimal? Debit,
        decimal? Credit,
        int     EntryCount,
        IReadOnlyList<StatementNodeDto>? Children = null);

    /// <summary>One section of a statement.</summary>
    public record StatementGroupDto(
        string  Key,
        decimal Amount,
        decimal? Debit,
        decimal? Credit,
        bool    IsLine,
        IReadOnlyList<StatementNodeDto> Nodes);

    /// <summary>Full statement tree.</summary>
    public record StatementTreeDto(
        StatementKind Kind,
        DateTime FromDate,
        DateTime ToDate,
        IReadOnlyList<StatementGroupDto> Groups,
        bool    IsBalanced,
        string? Caption = null);
}
