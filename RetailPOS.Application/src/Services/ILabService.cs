using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Pathology LIS for Pakistan — Lab Test Catalog, Sample & Result worklist,
/// Verify/Report. Permissions: Lab: Test Catalog / Sample & Result / Reports.
/// LIS card (Sep 2026) — catalog (ILovePath-style, incl. ranges by age/gender),
/// status workflow, PDF, send (delivery failures always honest), workload.
/// </summary>
public interface ILabService
{
    /// <summary>
    /// includeInactive defaults to false, so the worklist catalog hides inactive tests unless
    /// asked.
    /// </summary>
    Task<IReadOnlyList<LabTestDto>> GetTestsAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// One save entry point per catalog row, with no separate create and update. The acting userId
    /// is passed explicitly, and the saved row's int id comes back.
    /// </summary>
    Task<int> SaveTestAsync(UpsertLabTestDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Same includeInactive default as tests; panels are kept apart from the pharmacy module's own
    /// panel catalog.
    /// </summary>
    Task<IReadOnlyList<LabPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<int> SavePanelAsync(UpsertLabPanelDto dto, int userId, CancellationToken ct = default);

    /// Reagent/consumable catalog products (Bill Detail "find the consumable"
    /// dropdown) — view Sales/Lab order screen permission.
    Task<IReadOnlyList<LabOptionDto>> GetConsumableProductsAsync(CancellationToken ct = default);

    /// <summary>
    /// The date range is always required; status and search default to null.
    /// </summary>
    Task<IReadOnlyList<LabOrderListItemDto>> GetOrdersAsync(DateTime fromDate, DateTime toDate, string? status = null, string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Lookup by numeric id; FindOrderAsync handles typed or scanned barcode and order-number text.
    /// </summary>
    Task<LabOrderDetailDto> GetOrderAsync(int id, CancellationToken ct = default);

    /// Barcode ya Order # se order dhoondhta hai (ILovePath-style fast scan) —
    /// not found pe "Order not found." theek wording ke saath throw karta hai.
    Task<LabOrderDetailDto> FindOrderAsync(string barcodeOrOrderNo, CancellationToken ct = default);

    /// Status → SampleCollected. Invoice ke LabOrder section mein bhi collect
    /// button isi method ko call karta hai (duplicate logic nahi).
    Task<LabOrderDetailDto> CollectSampleAsync(int orderId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Results for one order are posted as a list in a single call, with the entering userId.
    /// </summary>
    Task<LabOrderDetailDto> SaveResultsAsync(int orderId, int userId, IReadOnlyList<LabResultInputDto> results, CancellationToken ct = default);
    /// <summary>
    /// ReopenOrderAsync is the documented way back out of Verified.
    /// </summary>
    Task<LabOrderDetailDto> VerifyOrderAsync(int orderId, int userId, CancellationToken ct = default);

    /// ResultEntered ↔ Verified ko wapas Draft karta hai chand transition ke
    /// saath (jidaal bug 3) — sirf unlock-men-flags jaisa kuch nahi.
    Task<LabOrderDetailDto> ReopenOrderAsync(int orderId, int userId, string reason, CancellationToken ct = default);

    /// Lab Report PDF (DevExpress QuestPDF — shop letterhead `shop`).
    Task<LabReportFileDto> RenderReportAsync(int orderId, BillShopDto shop, string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default);

    /// PDF bana kar channel se bhejta hai; sirf adapter ke success==true pe
    /// ReportDeliveredAt set karta hai (never the static config flag).
    Task<string> SendReportAsync(int orderId, string channel, string phone, BillShopDto shop, string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default);

    /// Operator list — order ki date range mein jo bhi result ab Draft ya
    /// ResultEntered hai (worksheet = order) resource-wise dikhao.
    Task<IReadOnlyList<LabWorkloadRowDto>> GetWorkloadAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
