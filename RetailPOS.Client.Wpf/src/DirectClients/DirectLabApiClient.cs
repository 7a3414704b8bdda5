// ═══════════════════════════════════════════════════════════════
// DirectLabApiClient.cs
// Embedded-mode twin of ServerLabApiClient — local ILabService instead
// of HTTP API.
// ═══════════════════════════════════════════════════════════════
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Implements <see cref="ILabApiClient"/> by routing calls directly to a local
/// <see cref="ILabService"/> instead of over HTTP.
/// </summary>
public class DirectLabApiClient : ILabApiClient
{
    /// <summary>
    /// The only state of this class; every method forwards to this service without adding logic.
    /// </summary>
    private readonly ILabService _service;

    /// <summary>
    /// Stores the service as given, with no check here.
    /// </summary>
    public DirectLabApiClient(ILabService service) => _service = service;

    /// <summary>
    /// The includeInactive flag defaults to false and is forwarded. The spread copies each returned
    /// test into a new List to match the interface.
    /// </summary>
    public async Task<List<LabTestDto>> GetTestsAsync(bool includeInactive = false, CancellationToken ct = default)
        => [.. await _service.GetTestsAsync(includeInactive, ct)];

    /// <summary>
    /// The DTO and userId are forwarded, and the saved test's int comes back from the service.
    /// </summary>
    public Task<int> SaveTestAsync(UpsertLabTestDto dto, int userId, CancellationToken ct = default)
        => _service.SaveTestAsync(dto, userId, ct);

    /// <summary>
    /// Same flag forwarding and list copy as GetTestsAsync, here for panels.
    /// </summary>
    public async Task<List<LabPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default)
        => [.. await _service.GetPanelsAsync(includeInactive, ct)];

    public Task<int> SavePanelAsync(UpsertLabPanelDto dto, int userId, CancellationToken ct = default)
        => _service.SavePanelAsync(dto, userId, ct);

    /// <summary>
    /// The service's options are copied into a new list.
    /// </summary>
    public async Task<List<LabOptionDto>> GetConsumableProductsAsync(CancellationToken ct = default)
        => [.. await _service.GetConsumableProductsAsync(ct)];

    /// <summary>
    /// A null status or search is forwarded as null, so any filtering rules, including empty-string
    /// handling, are the service's.
    /// </summary>
    public async Task<List<LabOrderListItemDto>> GetOrdersAsync(DateTime fromDate, DateTime toDate,
        string? status = null, string? search = null, CancellationToken ct = default)
        => [.. await _service.GetOrdersAsync(fromDate, toDate, status, search, ct)];

    /// <summary>
    /// A nullable result is returned unchanged when no order matches the id.
    /// </summary>
    public Task<LabOrderDetailDto?> GetOrderAsync(int id, CancellationToken ct = default)
        => _service.GetOrderAsync(id, ct);

    /// <summary>
    /// The lookup string is passed untouched, and null comes back as is when nothing matches.
    /// </summary>
    public Task<LabOrderDetailDto?> FindOrderAsync(string barcodeOrOrderNo, CancellationToken ct = default)
        => _service.FindOrderAsync(barcodeOrOrderNo, ct);

    public Task<LabOrderDetailDto> CollectSampleAsync(int orderId, int userId, CancellationToken ct = default)
        => _service.CollectSampleAsync(orderId, userId, ct);

    /// <summary>
    /// The caller's results list is passed by reference, not copied.
    /// </summary>
    public Task<LabOrderDetailDto> SaveResultsAsync(int orderId, int userId,
        IReadOnlyList<LabResultInputDto> results, CancellationToken ct = default)
        => _service.SaveResultsAsync(orderId, userId, results, ct);

    public Task<LabOrderDetailDto> VerifyOrderAsync(int orderId, int userId, CancellationToken ct = default)
        => _service.VerifyOrderAsync(orderId, userId, ct);

    /// <summary>
    /// The reason and userId go to the service without any change.
    /// </summary>
    public Task<LabOrderDetailDto> ReopenOrderAsync(int orderId, int userId, string reason, CancellationToken ct = default)
        => _service.ReopenOrderAsync(orderId, userId, reason, ct);

    /// <summary>
    /// The shop, language and words dictionary are forwarded by reference, and the rendered file
    /// DTO is returned unchanged.
    /// </summary>
    public Task<LabReportFileDto> RenderReportAsync(int orderId, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
        => _service.RenderReportAsync(orderId, shop, language, words, ct);

    /// <summary>
    /// The channel and phone strings are passed as given; the returned string is the service's.
    /// </summary>
    public Task<string> SendReportAsync(int orderId, string channel, string phone, BillShopDto shop,
        string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
        => _service.SendReportAsync(orderId, channel, phone, shop, language, words, ct);

    /// <summary>
    /// The workload rows for the date range are copied into a new list.
    /// </summary>
    public async Task<List<LabWorkloadRowDto>> GetWorkloadAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
        => [.. await _service.GetWorkloadAsync(fromDate, toDate, ct)];
}
