/*
 * Serves the billing client interface in-process: each member forwards to the billing service with
 * its arguments and token. The catalog, template and render members are synchronous, so they run
 * on the caller's thread and return their values directly. All other members return the service's
 * task unchanged, with no copying, since their return types already match. Bills are built,
 * checked for overlaps, issued, listed and cancelled through the same request and filter DTOs, and
 * designs are saved, set as default, versioned and restored.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Billing is a local service in a single-till deployment; calls go straight to it.</summary>
public class DirectBillingApiClient : IBillingApiClient
{
    /// <summary>
    /// The only state, assigned once. The class keeps no cache, so each call reaches the service
    /// afresh.
    /// </summary>
    private readonly IBillingService _service;

    public DirectBillingApiClient(IBillingService service) { _service = service; }

    public BillingCatalogDto GetCatalog() => _service.GetCatalog();
    public IReadOnlyList<BillingTemplateDto> GetTemplates() => _service.GetTemplates();
    public Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default) => _service.GetCustomersAsync(ct);
    public Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default) => _service.GetGroupsAsync(ct);
    public Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default) => _service.GetFilterOptionsAsync(ct);
    public Task<int> EnsureGroupAsync(string name, CancellationToken ct = default) => _service.EnsureGroupAsync(name, ct);
    public Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default) => _service.BuildAsync(request, ct);
    /// <summary>
    /// allowOverlap is forwarded untouched. Any overlap check happens in the service, not here;
    /// FindOverlapsAsync takes the same request type.
    /// </summary>
    public Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool allowOverlap, CancellationToken ct = default) => _service.IssueAsync(request, allowOverlap, ct);
    public Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default) => _service.FindOverlapsAsync(request, ct);
    public Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default) => _service.ListBillsAsync(filter, ct);
    public Task<BillDocumentDto?> GetBillAsync(int id, CancellationToken ct = default) => _service.GetBillAsync(id, ct);
    public Task CancelBillAsync(int id, string? reason, CancellationToken ct = default) => _service.CancelBillAsync(id, reason, ct);
    public Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default) => _service.GetRunCandidatesAsync(from, to, byHeadAccount, groupId, ct);
    public Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default) => _service.ListDesignsAsync(ct);
    public Task<BillingDesignDto?> GetDesignAsync(int id, CancellationToken ct = default) => _service.GetDesignAsync(id, ct);
    public Task<BillingDesignDto> GetDefaultDesignAsync(CancellationToken ct = default) => _service.GetDefaultDesignAsync(ct);
    /// <summary>
    /// A null id is forwarded as is, and the returned int comes from the service.
    /// </summary>
    public Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default) => _service.SaveDesignAsync(id, name, definition, ct);
    public Task DeleteDesignAsync(int id, CancellationToken ct = default) => _service.DeleteDesignAsync(id, ct);
    public Task SetDefaultDesignAsync(int id, CancellationToken ct = default) => _service.SetDefaultDesignAsync(id, ct);
    public Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default) => _service.GetHistoryAsync(id, ct);
    public Task RestoreVersionAsync(int id, int version, CancellationToken ct = default) => _service.RestoreVersionAsync(id, version, ct);
    /// <summary>
    /// The three render members are not asynchronous, so the calling thread waits for as long as
    /// the service takes to produce the bytes.
    /// </summary>
    public byte[] RenderPdf(BillDocumentDto bill) => _service.RenderPdf(bill);
    public IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi) => _service.RenderPages(bill, dpi);
    public byte[] RenderXlsx(BillDocumentDto bill) => _service.RenderXlsx(bill);
}
