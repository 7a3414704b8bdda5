/*
 * Moves a lab order through its steps. Tests and panels are set up through upsert DTOs together
 * with the acting user's id. Orders are listed by date with optional status and search strings,
 * and a single order is fetched by id or found from a barcode-or-order-number string. Sample
 * collection, result saving, verification and reopening each take an order id and user id and
 * return the updated LabOrderDetailDto.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the laboratory module: tests, panels, orders, samples, results, reports and workload.</summary>
public interface ILabApiClient
{
    Task<List<LabTestDto>> GetTestsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<int> SaveTestAsync(UpsertLabTestDto dto, int userId, CancellationToken ct = default);
    Task<List<LabPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<int> SavePanelAsync(UpsertLabPanelDto dto, int userId, CancellationToken ct = default);
    Task<List<LabOptionDto>> GetConsumableProductsAsync(CancellationToken ct = default);
    Task<List<LabOrderListItemDto>> GetOrdersAsync(DateTime fromDate, DateTime toDate, string? status = null, string? search = null, CancellationToken ct = default);
    Task<LabOrderDetailDto?> GetOrderAsync(int id, CancellationToken ct = default);
    Task<LabOrderDetailDto?> FindOrderAsync(string barcodeOrOrderNo, CancellationToken ct = default);
    Task<LabOrderDetailDto> CollectSampleAsync(int orderId, int userId, CancellationToken ct = default);
    Task<LabOrderDetailDto> SaveResultsAsync(int orderId, int userId, IReadOnlyList<LabResultInputDto> results, CancellationToken ct = default);
    Task<LabOrderDetailDto> VerifyOrderAsync(int orderId, int userId, CancellationToken ct = default);
    /// <summary>
    /// Reopening also needs a reason string.
    /// </summary>
    Task<LabOrderDetailDto> ReopenOrderAsync(int orderId, int userId, string reason, CancellationToken ct = default);
    /// <summary>
    /// Render and send both take shop details, a language and a words dictionary; SendReportAsync
    /// adds channel and phone strings and returns a string.
    /// </summary>
    Task<LabReportFileDto> RenderReportAsync(int orderId, BillShopDto shop, string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    Task<string> SendReportAsync(int orderId, string channel, string phone, BillShopDto shop, string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    Task<List<LabWorkloadRowDto>> GetWorkloadAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
