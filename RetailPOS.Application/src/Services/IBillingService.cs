using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Customer-bill service. The builder is a single pure pipeline shared with the tests
/// (no impure calls — the bill date is supplied by the caller). Rendering lives here
/// so the PDF and WhatsApp paths can never diverge. All rounding is MidpointRounding.AwayFromZero.
/// </summary>
public interface IBillingService
{
    /// <summary>Domain designs, templates, languages, paper sizes, merges — for the CatalogResolver.</summary>
    BillingCatalogDto GetCatalog();

    IReadOnlyList<BillingTemplateDto> GetTemplates();

    Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default);
    Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default);

    /// <summary>Returns an existing active group id by case-insensitive name, else inserts a new one (BillCustomerGrp).</summary>
    Task<int> EnsureGroupAsync(string name, CancellationToken ct = default);

    /// <summary>The single preview path: pure catalog derivation, in-memory assembly, summary. No DB writes.</summary>
    Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Overlap check, atomic MAX(BillNo)+1 allocation (BillCounter no longer increments
    /// per-bill), and persistence in one SQLite transaction.
    /// </summary>
    Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool allowOverlap, CancellationToken ct = default);

    /// <summary>
    /// Lets the caller list the clashing bills before deciding whether to pass allowOverlap to
    /// IssueAsync.
    /// </summary>
    Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default);

    Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default);

    /// <summary>
    /// Loads an issued bill as a document, so it can go back through RenderPdf, RenderPages or
    /// RenderXlsx.
    /// </summary>
    Task<BillDocumentDto> GetBillAsync(int id, CancellationToken ct = default);

    Task CancelBillAsync(int id, string reason, CancellationToken ct = default);

    /// <summary>
    /// Lists candidates for a bill run over from..to. groupId narrows the list to one customer
    /// group when set.
    /// </summary>
    Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default);

    Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);
    Task<BillingDesignDto?> GetDesignAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no design is marked default; SetDefaultDesignAsync marks one.
    /// </summary>
    Task<BillingDesignDto?> GetDefaultDesignAsync(CancellationToken ct = default);
    /// <summary>
    /// A null id creates a design and a value saves over that design; either way the design id
    /// comes back.
    /// </summary>
    Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default);
    Task DeleteDesignAsync(int id, CancellationToken ct = default);
    Task SetDefaultDesignAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Lists the saved versions of a design; RestoreVersionAsync takes one of these version numbers
    /// for the same id.
    /// </summary>
    Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    /// <summary>Full-size PDF (fixed point size on A4, content-sized on thermal 80/57; no auto-fit). In-memory, no I/O.</summary>
    byte[] RenderPdf(BillDocumentDto bill);

    /// <summary>PNG pages for on-screen preview, rendered independently of the printed PDF (one PNG per page).</summary>
    IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi);

    /// <summary>xlsx export via ClosedXML, matching the PDF lines/totals.</summary>
    byte[] RenderXlsx(BillDocumentDto bill);
}
