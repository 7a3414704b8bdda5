/*
 * Maps each billing call one-to-one onto the service given to the constructor, with no copying:
 * list results arrive as the service's own IReadOnlyList objects. Most methods return the
 * service's Task, but the catalogue, template and render calls are synchronous and finish on the
 * caller's thread before returning. BuildAsync, FindOverlapsAsync and IssueAsync all take a
 * BillRequestDto, so one request object can be passed to all three.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IBillingApiClient"/>
/// ("Pay For Customer" billing & reporting). Pure pass-through to
/// <see cref="IBillingService"/> — no business logic lives in this client.
/// </summary>
public class DirectBillingApiClient : IBillingApiClient
{
    private readonly IBillingService _service;

    public DirectBillingApiClient(IBillingService service)
    {
        _service = service;
    }

    /// <summary>
    /// Synchronous pass-through; it runs on the calling thread, so a slow service call here blocks
    /// that thread.
    /// </summary>
    public BillingCatalogDto GetCatalog() => _service.GetCatalog();

    public IReadOnlyList<BillingTemplateDto> GetTemplates() => _service.GetTemplates();

    public Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default)
        => _service.GetCustomersAsync(ct);

    public Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default)
        => _service.GetGroupsAsync(ct);

    public Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default)
        => _service.GetFilterOptionsAsync(ct);

    public Task<int> EnsureGroupAsync(string name, CancellationToken ct = default)
        => _service.EnsureGroupAsync(name, ct);

    public Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default)
        => _service.BuildAsync(request, ct);

    /// <summary>
    /// allowOverlap is forwarded as given; FindOverlapsAsync accepts the same request type, so a
    /// caller can query with the identical request before issuing.
    /// </summary>
    public Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool allowOverlap, CancellationToken ct = default)
        => _service.IssueAsync(request, allowOverlap, ct);

    public Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default)
        => _service.FindOverlapsAsync(request, ct);

    public Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default)
        => _service.ListBillsAsync(filter, ct);

    /// <summary>
    /// Returns null whenever the service does; no lookup or fallback happens here.
    /// </summary>
    public Task<BillDocumentDto?> GetBillAsync(int id, CancellationToken ct = default)
        => _service.GetBillAsync(id, ct);

    public Task CancelBillAsync(int id, string? reason, CancellationToken ct = default)
        => _service.CancelBillAsync(id, reason, ct);

    /// <summary>
    /// byHeadAccount and the optional groupId are forwarded unchanged along with the date range.
    /// </summary>
    public Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(
        DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default)
        => _service.GetRunCandidatesAsync(from, to, byHeadAccount, groupId, ct);

    public Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default)
        => _service.ListDesignsAsync(ct);

    public Task<BillingDesignDto?> GetDesignAsync(int id, CancellationToken ct = default)
        => _service.GetDesignAsync(id, ct);

    public Task<BillingDesignDto?> GetDefaultDesignAsync(CancellationToken ct = default)
        => _service.GetDefaultDesignAsync(ct);

    /// <summary>
    /// A null id is forwarded as null, and the int the service returns is passed back unchanged.
    /// </summary>
    public Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default)
        => _service.SaveDesignAsync(id, name, definition, ct);

    public Task DeleteDesignAsync(int id, CancellationToken ct = default)
        => _service.DeleteDesignAsync(id, ct);

    public Task SetDefaultDesignAsync(int id, CancellationToken ct = default)
        => _service.SetDefaultDesignAsync(id, ct);

    public Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
        => _service.GetHistoryAsync(id, ct);

    public Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
        => _service.RestoreVersionAsync(id, version, ct);

    /// <summary>
    /// The three render methods are synchronous and return the service's byte arrays directly, so
    /// rendering occupies the calling thread until done; RenderPages also forwards the dpi value
    /// unchanged.
    /// </summary>
    public byte[] RenderPdf(BillDocumentDto bill) => _service.RenderPdf(bill);

    public IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi) => _service.RenderPages(bill, dpi);

    public byte[] RenderXlsx(BillDocumentDto bill) => _service.RenderXlsx(bill);
}
