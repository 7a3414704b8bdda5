using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// One bill row for listing; Outstanding and Documents arrive already computed, so this record does
/// not tie them to AmountDue and Paid.
/// </summary>
public record CustomerBillSummaryDto(
    int Id, string BillNo, DateTime BillDate, DateTime DueDate,
    DateTime PeriodFrom, DateTime PeriodTo, BillScope Scope,
    string BilledTo, string DesignName,
    decimal AmountDue, decimal Paid, decimal Outstanding,
    BillPaymentState State, int Documents, string CancelReason);

/// <summary>
/// Every criterion is optional; a null field is left unset.
/// </summary>
public record BillListFilterDto(
    DateTime? From = null,
    DateTime? To = null,
    string? Search = null,
    BillPaymentState? State = null,
    int? CustomerId = null);

/// <summary>
/// The issued bill's Id and BillNo, together with its document.
/// </summary>
public record BillIssueResultDto(
    int Id,
    string BillNo,
    BillDocumentDto Document);

/// <summary>
/// A customer eligible for a batch billing run, with a receivables
/// snapshot as of the run date.
/// </summary>
public record BillRunCandidateDto(
    int CustomerId,
    string Code,
    string Name,
    int SubAccounts,
    int Documents,
    decimal Charges,
    decimal ClosingBalance,
    string? LastBillNo);
