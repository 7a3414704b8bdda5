using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Client for the billing / invoice engine: catalogue, preview, issue, issued bills,
/// designs and rendering.
/// </summary>
public interface IBillingApiClient
{
    // --- catalog & masters --------------------------------------------------

    /// <summary>The catalogue of selectable fields.</summary>
    BillingCatalogDto GetCatalog();
    /// <summary>
    /// Templates come back synchronously, so the caller gets them without awaiting a request.
    /// </summary>
    IReadOnlyList<BillingTemplateDto> GetTemplates();

    Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default);
    Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the id of a group with this name, taking the existing one when present.
    /// </summary>
    Task<int> EnsureGroupAsync(string name, CancellationToken ct = default);

    // --- preview & issue ----------------------------------------------------

    /// <summary>Composes a bill without issuing it.</summary>
    Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default);

    /// <summary>Issues a bill; with overlaps false a period that clashes with an issued bill is refused.</summary>
    Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool overlaps = false, CancellationToken ct = default);

    /// <summary>Bills that already cover part of the proposed period, so the UI can warn.</summary>
    Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default);

    // --- issued bills -------------------------------------------------------

    Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default);

    /// <summary>An issued bill.</summary>
    Task<BillDocumentDto> GetBillAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Cancelling needs a reason, so every cancelled bill carries its explanation.
    /// </summary>
    Task CancelBillAsync(int id, string reason, CancellationToken ct = default);

    /// <summary>
    /// Runs an eligibility query without issuing anything, so the UI can list the
    /// accounts to confirm.
    /// </summary>
    Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default);

    // --- designs ------------------------------------------------------------

    Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);
    Task<BillingDesignDto> GetDesignAsync(int id, CancellationToken ct = default);
    Task<BillingDesignDto> GetDefaultDesignAsync(CancellationToken ct = default);
    /// <summary>
    /// A null id saves a new design and a set id overwrites that design; either way the design id
    /// is returned.
    /// </summary>
    Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default);
    Task DeleteDesignAsync(int id, CancellationToken ct = default);
    Task SetDefaultDesignAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Brings back a numbered earlier version taken from the history list.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    // --- rendering ----------------------------------------------------------

    /// <summary>Renders the bill as a PDF.</summary>
    byte[] RenderPdf(BillDocumentDto bill);

    /// <summary>
    /// One PNG per page, for the preview host. <paramref name="dpi"/> sets the resolution.
    /// </summary>
    IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi);
    /// <summary>
    /// Renders on the client like RenderPdf, giving the bill as xlsx bytes.
    /// </summary>
    byte[] RenderXlsx(BillDocumentDto bill);
}
