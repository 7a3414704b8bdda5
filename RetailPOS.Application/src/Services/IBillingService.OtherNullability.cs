/*
 * Declares the billing operations, where the catalogue and templates are read synchronously and
 * everything touching stored data is async and cancellable. A BillRequestDto drives BuildAsync,
 * IssueAsync and FindOverlapsAsync, so the same request can be built, checked for overlaps and
 * then issued. Bills from BuildAsync or GetBillAsync come back as a BillDocumentDto, which is the
 * input the three synchronous render methods turn into bytes. Designs are keyed by int id and
 * carry a version history that can be restored by version number.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Builds credit-customer bills — one customer, a date range, a statement — and the
/// designs, groupings, runs and history around them.
/// </summary>
public interface IBillingService
{
    // ---------- catalogue ----------
    BillingCatalogDto GetCatalog();
    IReadOnlyList<BillingTemplateDto> GetTemplates();
    Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default);
    Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes only a name and returns an int.
    /// </summary>
    Task<int> EnsureGroupAsync(string name, CancellationToken ct = default);

    // ---------- the bill itself ----------
    Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// FindOverlapsAsync takes the same request, so a caller can list overlapping bills before
    /// deciding what to pass as allowOverlap.
    /// </summary>
    Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool allowOverlap, CancellationToken ct = default);
    /// <summary>Issued bills covering any part of <paramref name="request"/>'s period for the same customers.</summary>
    Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default);

    // ---------- history ----------
    Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a null before rendering.
    /// </summary>
    Task<BillDocumentDto?> GetBillAsync(int id, CancellationToken ct = default);
    Task CancelBillAsync(int id, string reason, CancellationToken ct = default);

    // ---------- runs ----------
    Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default);

    // ---------- designs ----------
    Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);
    Task<BillingDesignDto?> GetDesignAsync(int id, CancellationToken ct = default);
    Task<BillingDesignDto?> GetDefaultDesignAsync(CancellationToken ct = default);
    /// <summary>
    /// The id is nullable and an int is returned.
    /// </summary>
    Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default);
    Task DeleteDesignAsync(int id, CancellationToken ct = default);
    Task SetDefaultDesignAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The version argument sits beside the design id, matching entries from GetHistoryAsync for
    /// that design.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    // ---------- rendering ----------
    byte[] RenderPdf(BillDocumentDto bill);
    /// <summary>
    /// Returns a list of byte arrays at the given dpi, unlike RenderPdf's single array.
    /// </summary>
    IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi);
    byte[] RenderXlsx(BillDocumentDto bill);
}
