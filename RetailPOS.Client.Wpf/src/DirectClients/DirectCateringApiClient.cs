/*
 * Implements ICateringApiClient by forwarding each member to the same-named method of an
 * in-process ICateringService. Together these members cover venues, dishes, packages, clients,
 * events and their status, payments and refunds, final bills, staff and wages, hire items,
 * vehicles, event costs, checklists and printable documents. Members that return lists await the
 * service and copy the result into a new List; every other member hands back the service's Task or
 * value unchanged. The acting user never comes from a session here: any method that records a user
 * takes userId from the caller. The only state is the injected service.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Desktop build: drives ICateringService directly in-process — no JWT/HTTP.</summary>
public class DirectCateringApiClient : ICateringApiClient
{
    /// <summary>
    /// The sole dependency, used by every member below.
    /// </summary>
    private readonly ICateringService _service;
    public DirectCateringApiClient(ICateringService service) => _service = service;

    /// <summary>
    /// includeInactive defaults to false and is forwarded as is, as in the dish, package, staff,
    /// hire item and vehicle lists.
    /// </summary>
    public async Task<List<CateringVenueDto>> GetVenuesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetVenuesAsync(includeInactive, ct)).ToList();
    public Task<int> SaveVenueAsync(UpsertCateringVenueDto dto, CancellationToken ct = default) => _service.SaveVenueAsync(dto, ct);

    public Task<CateringSettingsDto> GetSettingsAsync(CancellationToken ct = default) => _service.GetSettingsAsync(ct);
    public Task SaveSettingsAsync(CateringSettingsDto dto, CancellationToken ct = default) => _service.SaveSettingsAsync(dto, ct);
    /// <summary>
    /// Tax rates come back here as generic CateringOptionDto entries rather than TaxRateDto, copied
    /// into a List.
    /// </summary>
    public async Task<List<CateringOptionDto>> GetTaxRatesAsync(CancellationToken ct = default) => (await _service.GetTaxRatesAsync(ct)).ToList();
    public async Task<List<CateringProductOptionDto>> GetIngredientProductsAsync(string? search = null, CancellationToken ct = default) =>
        (await _service.GetIngredientProductsAsync(search, ct)).ToList();

    public async Task<List<CateringDishDto>> GetDishesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetDishesAsync(includeInactive, ct)).ToList();
    public Task<int> SaveDishAsync(UpsertCateringDishDto dto, CancellationToken ct = default) => _service.SaveDishAsync(dto, ct);

    public async Task<List<CateringPackageDto>> GetPackagesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetPackagesAsync(includeInactive, ct)).ToList();
    public Task<int> SavePackageAsync(UpsertCateringPackageDto dto, CancellationToken ct = default) => _service.SavePackageAsync(dto, ct);

    /// <summary>
    /// take defaults to 30 and is forwarded with the search text unchanged.
    /// </summary>
    public async Task<List<CateringClientDto>> SearchClientsAsync(string text, int take = 30, CancellationToken ct = default) =>
        (await _service.SearchClientsAsync(text, take, ct)).ToList();
    public Task<CateringClientDto> AddClientAsync(string name, string? phone, string? address, CancellationToken ct = default) =>
        _service.AddClientAsync(name, phone, address, ct);

    /// <summary>
    /// The only synchronous member: it prices a SaveCateringEventDto in memory and returns the
    /// service's CateringPriceDto directly, with no Task.
    /// </summary>
    public CateringPriceDto PriceEvent(SaveCateringEventDto dto) => _service.PriceEvent(dto);

    /// <summary>
    /// All time, venue and guest arguments pass straight through. excludeEventId is optional and
    /// defaults to null.
    /// </summary>
    public Task<CateringDayCheckDto> CheckDayAsync(DateTime date, DateTime start, DateTime end, int? venueId, int guests,
        int? excludeEventId = null, CancellationToken ct = default) =>
        _service.CheckDayAsync(date, start, end, venueId, guests, excludeEventId, ct);

    /// <summary>
    /// The caller must supply userId. Nothing here defaults it, unlike the product client's
    /// fallback to 1.
    /// </summary>
    public Task<CateringEventDto> SaveEventAsync(SaveCateringEventDto dto, int userId, CancellationToken ct = default) =>
        _service.SaveEventAsync(dto, userId, ct);

    public Task<CateringEventDto?> GetEventAsync(int id, CancellationToken ct = default) => _service.GetEventAsync(id, ct);

    public async Task<List<CateringEventListItemDto>> GetEventsAsync(DateTime fromDate, DateTime toDate,
        string? status = null, string? search = null, CancellationToken ct = default) =>
        (await _service.GetEventsAsync(fromDate, toDate, status, search, ct)).ToList();

    /// <summary>
    /// canApprove defaults to false, so a caller that omits it forwards false to the service.
    /// </summary>
    public Task<CateringEventDto> SetStatusAsync(int eventId, string status, int userId, bool canApprove = false,
        CancellationToken ct = default) => _service.SetStatusAsync(eventId, status, userId, canApprove, ct);

    public Task<CateringEventDto> UpdateGuestsAsync(int eventId, int? confirmedGuests, int? actualGuests, CancellationToken ct = default) =>
        _service.UpdateGuestsAsync(eventId, confirmedGuests, actualGuests, ct);

    /// <summary>
    /// cancellationCharge is a required decimal, while shiftSessionId is optional and forwarded as
    /// null when omitted.
    /// </summary>
    public Task<CateringEventDto> CancelEventAsync(int eventId, string? reason, decimal cancellationCharge, int userId,
        int? shiftSessionId = null, CancellationToken ct = default) =>
        _service.CancelEventAsync(eventId, reason, cancellationCharge, userId, shiftSessionId, ct);

    /// <summary>
    /// year and month are forwarded without any range check in this client.
    /// </summary>
    public async Task<List<CateringCalendarDayDto>> GetCalendarAsync(int year, int month, CancellationToken ct = default) =>
        (await _service.GetCalendarAsync(year, month, ct)).ToList();

    public Task<CateringDashboardDto> GetDashboardAsync(DateTime today, CancellationToken ct = default) =>
        _service.GetDashboardAsync(today, ct);

    /// <summary>
    /// The shop details, optional language and caller-built words dictionary go to the service
    /// unchanged. Every Render and Send member below takes the same trio.
    /// </summary>
    public Task<CateringPrintFileDto> RenderQuotationAsync(int eventId, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderQuotationAsync(eventId, shop, language, words, ct);

    /// <summary>
    /// Returns whatever nullable string the service produces; phone may be null.
    /// </summary>
    public Task<string?> SendQuotationAsync(int eventId, string? phone, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.SendQuotationAsync(eventId, phone, shop, language, words, ct);

    /// <summary>
    /// Completes with no result, only the service's Task.
    /// </summary>
    public Task MarkQuotedAsync(int eventId, CancellationToken ct = default) => _service.MarkQuotedAsync(eventId, ct);

    public async Task<List<CateringChargeDto>> GetChargesAsync(int eventId, CancellationToken ct = default) =>
        (await _service.GetChargesAsync(eventId, ct)).ToList();
    public Task<int> SaveChargeAsync(SaveCateringChargeDto dto, CancellationToken ct = default) => _service.SaveChargeAsync(dto, ct);
    public Task DeleteChargeAsync(int chargeId, CancellationToken ct = default) => _service.DeleteChargeAsync(chargeId, ct);

    /// <summary>
    /// The account may be null, and that null is passed back to the caller as is.
    /// </summary>
    public Task<CateringAccountDto?> GetAccountAsync(int eventId, CancellationToken ct = default) => _service.GetAccountAsync(eventId, ct);
    public Task<CateringPaymentDto> ReceivePaymentAsync(ReceiveCateringPaymentDto dto, int userId, CancellationToken ct = default) =>
        _service.ReceivePaymentAsync(dto, userId, ct);

    /// <summary>
    /// terminalId is optional and sits after userId, just before ct. It defaults to null.
    /// </summary>
    public Task<CateringPaymentDto> RefundAsync(int eventId, decimal amount, string? paymentMode, int? moneyAccountId,
        string? reason, int userId, int? terminalId = null, CancellationToken ct = default) =>
        _service.RefundAsync(eventId, amount, paymentMode, moneyAccountId, reason, userId, terminalId, ct);

    /// <summary>
    /// shiftSessionId has no default here, so callers must pass it explicitly even when it is null.
    /// </summary>
    public Task<CateringEventDto> CreateFinalBillAsync(int eventId, int userId, int? shiftSessionId, CancellationToken ct = default) =>
        _service.CreateFinalBillAsync(eventId, userId, shiftSessionId, ct);

    public Task<CateringEventDto> VoidFinalBillAsync(int eventId, string? reason, int userId, CancellationToken ct = default) =>
        _service.VoidFinalBillAsync(eventId, reason, userId, ct);

    /// <summary>
    /// guests is optional; null is forwarded to the service unchanged.
    /// </summary>
    public Task<CateringKitchenSheetDto?> GetKitchenSheetAsync(int eventId, int? guests = null, CancellationToken ct = default) =>
        _service.GetKitchenSheetAsync(eventId, guests, ct);

    public async Task<List<CateringPurchaseLineDto>> GetPurchaseListAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default) =>
        (await _service.GetPurchaseListAsync(fromDate, toDate, ct)).ToList();

    /// <summary>
    /// The issue lines are taken as a read-only list and forwarded with the event and user.
    /// </summary>
    public Task<string> IssueIngredientsAsync(int eventId, IReadOnlyList<CateringIssueLineDto> lines, int userId, CancellationToken ct = default) =>
        _service.IssueIngredientsAsync(eventId, lines, userId, ct);

    public Task<CateringProfitDto?> GetProfitAsync(int eventId, CancellationToken ct = default) =>
        _service.GetProfitAsync(eventId, ct);

    public Task<CateringPrintFileDto> RenderBillAsync(int eventId, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderBillAsync(eventId, shop, language, words, ct);

    public Task<string?> SendBillAsync(int eventId, string? phone, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.SendBillAsync(eventId, phone, shop, language, words, ct);

    /// <summary>
    /// Keyed by paymentId rather than eventId, and the print file may be null.
    /// </summary>
    public Task<CateringPrintFileDto?> RenderReceiptAsync(int paymentId, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderReceiptAsync(paymentId, shop, language, words, ct);

    /// <summary>
    /// Same nullable print-file result as the receipt, with guests forwarded like
    /// GetKitchenSheetAsync.
    /// </summary>
    public Task<CateringPrintFileDto?> RenderKitchenSheetAsync(int eventId, int? guests, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderKitchenSheetAsync(eventId, guests, shop, language, words, ct);

    /// <summary>
    /// A date-range document, so it takes fromDate and toDate where the other renders take an
    /// event.
    /// </summary>
    public Task<CateringPrintFileDto> RenderPurchaseListAsync(DateTime fromDate, DateTime toDate, BillShopDto shop,
        string? language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderPurchaseListAsync(fromDate, toDate, shop, language, words, ct);

    public async Task<List<CateringStaffDto>> GetStaffAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetStaffAsync(includeInactive, ct)).ToList();
    public Task<int> SaveStaffAsync(UpsertCateringStaffDto dto, CancellationToken ct = default) => _service.SaveStaffAsync(dto, ct);
    /// <summary>
    /// wage is nullable when assigning staff, but UpdateAssignmentAsync below requires a non-null
    /// decimal wage.
    /// </summary>
    public Task<int> AssignStaffAsync(int eventId, int staffId, string? role, decimal? wage, CancellationToken ct = default) =>
        _service.AssignStaffAsync(eventId, staffId, role, wage, ct);
    public Task UpdateAssignmentAsync(int assignmentId, string? role, decimal wage, string? notes, CancellationToken ct = default) =>
        _service.UpdateAssignmentAsync(assignmentId, role, wage, notes, ct);
    public Task RemoveStaffAsync(int assignmentId, CancellationToken ct = default) => _service.RemoveStaffAsync(assignmentId, ct);

    /// <summary>
    /// staffId defaults to null and is forwarded unchanged.
    /// </summary>
    public async Task<List<CateringUnpaidWageDto>> GetUnpaidWagesAsync(int? staffId = null, CancellationToken ct = default) =>
        (await _service.GetUnpaidWagesAsync(staffId, ct)).ToList();
    /// <summary>
    /// The assignment ids to settle are passed as a read-only list together with the payment mode,
    /// money account, notes and user.
    /// </summary>
    public Task<CateringWagePaymentDto> PayWagesAsync(int staffId, IReadOnlyList<int> assignmentIds, string? paymentMode,
        int? moneyAccountId, string? notes, int userId, CancellationToken ct = default) =>
        _service.PayWagesAsync(staffId, assignmentIds, paymentMode, moneyAccountId, notes, userId, ct);
    public async Task<List<CateringWagePaymentDto>> GetWagePaymentsAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default) =>
        (await _service.GetWagePaymentsAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<CateringHireItemDto>> GetHireItemsAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetHireItemsAsync(includeInactive, ct)).ToList();
    public Task<int> SaveHireItemAsync(UpsertCateringHireItemDto dto, CancellationToken ct = default) => _service.SaveHireItemAsync(dto, ct);
    public Task<int> PlanItemAsync(PlanCateringItemDto dto, CancellationToken ct = default) => _service.PlanItemAsync(dto, ct);
    /// <summary>
    /// quantity is nullable and forwarded unchanged.
    /// </summary>
    public Task IssueItemAsync(int issueId, decimal? quantity, CancellationToken ct = default) => _service.IssueItemAsync(issueId, quantity, ct);
    /// <summary>
    /// Works on a whole event, whereas IssueItemAsync works on a single issue id.
    /// </summary>
    public Task IssueAllPlannedAsync(int eventId, CancellationToken ct = default) => _service.IssueAllPlannedAsync(eventId, ct);
    public Task ReturnItemAsync(ReturnCateringItemDto dto, CancellationToken ct = default) => _service.ReturnItemAsync(dto, ct);
    public Task RemoveItemAsync(int issueId, CancellationToken ct = default) => _service.RemoveItemAsync(issueId, ct);

    public async Task<List<CateringVehicleDto>> GetVehiclesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetVehiclesAsync(includeInactive, ct)).ToList();
    public Task<int> SaveVehicleAsync(UpsertCateringVehicleDto dto, CancellationToken ct = default) => _service.SaveVehicleAsync(dto, ct);
    public Task<int> SaveEventVehicleAsync(SaveCateringEventVehicleDto dto, CancellationToken ct = default) => _service.SaveEventVehicleAsync(dto, ct);
    public Task RemoveEventVehicleAsync(int id, CancellationToken ct = default) => _service.RemoveEventVehicleAsync(id, ct);
    public Task<int> SaveEventCostAsync(SaveCateringEventCostDto dto, CancellationToken ct = default) => _service.SaveEventCostAsync(dto, ct);
    public Task RemoveEventCostAsync(int id, CancellationToken ct = default) => _service.RemoveEventCostAsync(id, ct);
    /// <summary>
    /// Forwards the payment mode, money account and user, and returns the service's updated cost
    /// DTO.
    /// </summary>
    public Task<CateringEventCostDto> PayEventCostAsync(int costId, string? paymentMode, int? moneyAccountId, int userId,
        CancellationToken ct = default) => _service.PayEventCostAsync(costId, paymentMode, moneyAccountId, userId, ct);
    public async Task<List<CateringOptionDto>> GetSuppliersAsync(CancellationToken ct = default) =>
        (await _service.GetSuppliersAsync(ct)).ToList();

    /// <summary>
    /// done and doneBy are forwarded together; doneBy may be null.
    /// </summary>
    public Task SetChecklistItemAsync(int itemId, bool done, string? doneBy, CancellationToken ct = default) =>
        _service.SetChecklistItemAsync(itemId, done, doneBy, ct);
    public Task<int> AddChecklistItemAsync(int eventId, string stage, string task, CancellationToken ct = default) =>
        _service.AddChecklistItemAsync(eventId, stage, task, ct);
    public Task RemoveChecklistItemAsync(int itemId, CancellationToken ct = default) => _service.RemoveChecklistItemAsync(itemId, ct);

    /// <summary>
    /// by and notes are both optional strings, passed with the event id.
    /// </summary>
    public Task<CateringEventDto> MarkDispatchedAsync(int eventId, string? by, string? notes, CancellationToken ct = default) =>
        _service.MarkDispatchedAsync(eventId, by, notes, ct);

    /// <summary>
    /// A null result is passed back to the caller unchanged.
    /// </summary>
    public Task<CateringResourcesDto?> GetResourcesAsync(int eventId, CancellationToken ct = default) =>
        _service.GetResourcesAsync(eventId, ct);

    /// <summary>
    /// Last render member, taking the same shop, language and words trio as the other documents.
    /// </summary>
    public Task<CateringPrintFileDto> RenderEventSheetAsync(int eventId, BillShopDto shop, string? language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default) =>
        _service.RenderEventSheetAsync(eventId, shop, language, words, ct);
}
