using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Catering — weddings / birthdays / functions.
/// Quote → confirm → schedule → pay (advance/balance/final) → staff needs →
/// ingredient purchase list → item issue → event bill (advance adjusted) →
/// profit & loss. All business-day stamping goes through IClock.ShopNow.</summary>
public interface ICateringService
{
    // ---- masters: venues & location surcharges ----
    Task<IReadOnlyList<CateringVenueDto>> GetVenuesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Returns the venue id. CheckDayAsync and SaveEventAsync match on this id for venue-slot
    /// conflicts, while a free-text venue never matches.
    /// </summary>
    Task<int> SaveVenueAsync(UpsertCateringVenueDto dto, CancellationToken ct = default);

    // ---- settings (CateringSettings) ----
    Task<CateringSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(CateringSettingsDto dto, CancellationToken ct = default);

    // ---- picker feeds ----
    Task<IReadOnlyList<CateringOptionDto>> GetTaxRatesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CateringProductOptionDto>> GetIngredientProductsAsync(string? search = null, CancellationToken ct = default);

    // ---- dishes / menus ----
    Task<IReadOnlyList<CateringDishDto>> GetDishesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Returns the dish id. Dishes make up packages, which PriceEvent prices first.
    /// </summary>
    Task<int> SaveDishAsync(UpsertCateringDishDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<CateringPackageDto>> GetPackagesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Packages are priced first by PriceEvent, before additions, catering tax, discount and
    /// surcharges.
    /// </summary>
    Task<int> SavePackageAsync(UpsertCateringPackageDto dto, CancellationToken ct = default);

    // ---- clients ----
    Task<IReadOnlyList<CateringClientDto>> SearchClientsAsync(string? text, int take = 30, CancellationToken ct = default);
    /// <summary>Quick-add a client; the account is auto-created (separate receivable ledger, no opening).</summary>
    Task<CateringClientDto> AddClientAsync(string name, string? phone, string? address, CancellationToken ct = default);

    // ---- the one pricing engine ----
    /// <summary>Pure price figure for a candidate event (packages + additions + catering
    /// tax; discount then venue/peak surcharges on the taxable subtotal). Used by the
    /// editor preview and — after the same input normalization — by SaveEventAsync.</summary>
    CateringPriceDto PriceEvent(SaveCateringEventDto dto);

    // ---- calendar & save ----
    Task<CateringDayCheckDto> CheckDayAsync(DateTime date, DateTime start, DateTime end, int? venueId,
                                            int guests, int? excludeEventId = null, CancellationToken ct = default);
    /// <summary>Creates/updates an inquiry or a confirmed booking. Venue-slot and
    /// same-time-band conflicts are HARD-refused (no override; free-text venue = no
    /// match); capacity/kitchen is available:false WARNING + acknowledgement unless
    /// the setting is on. Money is recomputed server-side, status transitions audited.</summary>
    Task<CateringEventDto> SaveEventAsync(SaveCateringEventDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Money on the returned event comes from the server-side recompute in SaveEventAsync, not from
    /// the editor's preview.
    /// </summary>
    Task<CateringEventDto> GetEventAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Lists events between fromDate and toDate; status and search are optional narrowers.
    /// </summary>
    Task<IReadOnlyList<CateringEventListItemDto>> GetEventsAsync(DateTime fromDate, DateTime toDate,
        string? status = null, string? search = null, CancellationToken ct = default);
    /// <summary>Status transitions. Cancelled/complete are terminal; completing needs a final
    /// bill.</summary>
    Task<CateringEventDto> SetStatusAsync(int eventId, string status, int userId,
                                          bool canApprove = false, CancellationToken ct = default);
    /// <summary>After-event head-count update — never rebates the approved bill.</summary>
    Task<CateringEventDto> UpdateGuestsAsync(int eventId, int? confirmedGuests, int? actualGuests, CancellationToken ct = default);
    /// <summary>Cancellation charge → an ordinary Cancellation Charge invoice.</summary>
    Task<CateringEventDto> CancelEventAsync(int eventId, string? reason, decimal cancellationCharge,
                                            int userId, int? shiftSessionId = null, CancellationToken ct = default);

    // ---- calendar grid ----
    Task<IReadOnlyList<CateringCalendarDayDto>> GetCalendarAsync(int year, int month, CancellationToken ct = default);

    // ---- dashboard ----
    Task<CateringDashboardDto> GetDashboardAsync(DateTime today, CancellationToken ct = default);

    // ---- quotation / event bill / receipt (exactly one doc per type) ----
    Task<CateringPrintFileDto> RenderQuotationAsync(int eventId, BillShopDto shop, string language,
                                                    IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>
    /// Sends the quotation to phone; there is exactly one quotation document per event, the same
    /// one RenderQuotationAsync produces.
    /// </summary>
    Task<string> SendQuotationAsync(int eventId, string phone, BillShopDto shop, string language,
                                    IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>Stamps QuotedAt = now on first open/print (inquiry follow-up age).</summary>
    Task MarkQuotedAsync(int eventId, CancellationToken ct = default);

    // ---- additional charges (Venue deco / Extra service), attributed ----
    Task<IReadOnlyList<CateringChargeDto>> GetChargesAsync(int eventId, CancellationToken ct = default);
    /// <summary>
    /// Returns the charge id. Charges are attributed extras such as venue deco or an extra service
    /// on the event.
    /// </summary>
    Task<int> SaveChargeAsync(SaveCateringChargeDto dto, CancellationToken ct = default);
    Task DeleteChargeAsync(int chargeId, CancellationToken ct = default);

    // ---- account ----
    Task<CateringAccountDto> GetAccountAsync(int eventId, CancellationToken ct = default);
    /// <summary>
    /// A payment is an advance, balance or final receipt. Advances are later adjusted against the
    /// event bill.
    /// </summary>
    Task<CateringPaymentDto> ReceivePaymentAsync(ReceiveCateringPaymentDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Pays money back to the client on one event. paymentMode with moneyAccountId picks where it
    /// leaves from, and terminalId is optional.
    /// </summary>
    Task<CateringPaymentDto> RefundAsync(int eventId, decimal amount, string paymentMode, int? moneyAccountId,
                                         string? reason, int userId, int? terminalId = null, CancellationToken ct = default);
    /// <summary>Final (settlement) bill on the client account: final lines + taxes vs.
    /// advance + final receipts; reprinting reproduces the saved snapshot.</summary>
    Task<CateringEventDto> CreateFinalBillAsync(int eventId, int userId, int? shiftSessionId, CancellationToken ct = default);
    /// <summary>Voids an event's current final bill with audit and steps a Completed/Final Billed
    /// event back to Confirmed — the booking is KEPT, only this bill is removed.</summary>
    Task<CateringEventDto> VoidFinalBillAsync(int eventId, string? reason, int userId, CancellationToken ct = default);

    // ---- operations ----
    Task<CateringKitchenSheetDto> GetKitchenSheetAsync(int eventId, int? guests = null, CancellationToken ct = default);
    /// <summary>Aggregated shopping needs over a date window grouped by ingredient.</summary>
    Task<IReadOnlyList<CateringPurchaseLineDto>> GetPurchaseListAsync(DateTime fromDate, DateTime toDate,
                                                                      CancellationToken ct = default);
    /// <summary>Issues ingredients against the event; rows with Quantity 0 are skipped.</summary>
    Task<string> IssueIngredientsAsync(int eventId, IReadOnlyList<CateringIssueLineDto> lines, int userId,
                                       CancellationToken ct = default);

    // ---- profit ----
    /// <summary>P&L for one event: income against labour wages, consumed ingredients,
    /// hired items and other event costs.</summary>
    Task<CateringProfitDto> GetProfitAsync(int eventId, CancellationToken ct = default);

    // ---- staff ----
    Task<IReadOnlyList<CateringStaffDto>> GetStaffAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Returns the staff id used by AssignStaffAsync, GetUnpaidWagesAsync and PayWagesAsync.
    /// </summary>
    Task<int> SaveStaffAsync(UpsertCateringStaffDto dto, CancellationToken ct = default);
    /// <summary>Enrols a staff member with an event; a null wage is resolved from the rate card.</summary>
    Task<int> AssignStaffAsync(int eventId, int staffId, string? role, decimal? wage, CancellationToken ct = default);
    /// <summary>
    /// wage is non-nullable here, unlike AssignStaffAsync, so an edit always states the wage rather
    /// than leaving it to the rate card.
    /// </summary>
    Task UpdateAssignmentAsync(int assignmentId, string? role, decimal wage, string? notes, CancellationToken ct = default);
    /// <summary>
    /// Takes the assignment id, not the staff id, so one enrolment is removed and the staff
    /// member's other events are untouched.
    /// </summary>
    Task RemoveStaffAsync(int assignmentId, CancellationToken ct = default);
    /// <summary>
    /// Returns assignments not yet linked to a wage payment. PayWagesAsync links them, which drops
    /// them from this list.
    /// </summary>
    Task<IReadOnlyList<CateringUnpaidWageDto>> GetUnpaidWagesAsync(int? staffId = null, CancellationToken ct = default);
    /// <summary>Pays the chosen assignment rows of one staff member and links the assignments
    /// to the payment.</summary>
    Task<CateringWagePaymentDto> PayWagesAsync(int staffId, IReadOnlyList<int> assignmentIds,
                                               string paymentMode, int? moneyAccountId, string? notes,
                                               int userId, CancellationToken ct = default);
    /// <summary>
    /// Lists wage payments written by PayWagesAsync within the date window.
    /// </summary>
    Task<IReadOnlyList<CateringWagePaymentDto>> GetWagePaymentsAsync(DateTime fromDate, DateTime toDate,
                                                                     CancellationToken ct = default);

    // ---- item hire ----
    Task<IReadOnlyList<CateringHireItemDto>> GetHireItemsAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Saves a hire-item master and returns its id. Planning and issuing against events happen
    /// through PlanItemAsync and IssueItemAsync.
    /// </summary>
    Task<int> SaveHireItemAsync(UpsertCateringHireItemDto dto, CancellationToken ct = default);
    /// <summary>Plans item hire on an event — no stock movement.</summary>
    Task<int> PlanItemAsync(PlanCateringItemDto dto, CancellationToken ct = default);
    /// <summary>Issues a planned item. <paramref name="quantity"/> NULL issues the planned quantity.</summary>
    Task IssueItemAsync(int issueId, decimal? quantity, CancellationToken ct = default);
    /// <summary>Issues every planned item on the event at its stored quantity.</summary>
    Task IssueAllPlannedAsync(int eventId, CancellationToken ct = default);
    /// <summary>Returns issued items by delivered quantity; damaged/lost require the deduction figure.</summary>
    Task ReturnItemAsync(ReturnCateringItemDto dto, CancellationToken ct = default);
    /// <summary>Removes a PLANNED issue; refused once issued
    /// ("Return the hired item before removing.").</summary>
    Task RemoveItemAsync(int issueId, CancellationToken ct = default);

    // ---- logistics: vehicles / per-event hires / event costs ----
    Task<IReadOnlyList<CateringVehicleDto>> GetVehiclesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Returns the vehicle master id. SaveEventVehicleAsync enrols own or hired vehicles on
    /// individual events.
    /// </summary>
    Task<int> SaveVehicleAsync(UpsertCateringVehicleDto dto, CancellationToken ct = default);
    /// <summary>Enrol an own/hired vehicle on an event.</summary>
    Task<int> SaveEventVehicleAsync(SaveCateringEventVehicleDto dto, CancellationToken ct = default);
    /// <summary>
    /// id is the event-vehicle row returned by SaveEventVehicleAsync, not the vehicle master id.
    /// </summary>
    Task RemoveEventVehicleAsync(int id, CancellationToken ct = default);
    /// <summary>Free-form cost row (contractor share, other expenses).</summary>
    Task<int> SaveEventCostAsync(SaveCateringEventCostDto dto, CancellationToken ct = default);
    /// <summary>
    /// id is the cost row returned by SaveEventCostAsync, the same row PayEventCostAsync settles.
    /// </summary>
    Task RemoveEventCostAsync(int id, CancellationToken ct = default);
    /// <summary>Caterer/hire "settle due" payment for an event cost row.</summary>
    Task<CateringEventCostDto> PayEventCostAsync(int costId, string paymentMode, int? moneyAccountId,
                                                 int userId, CancellationToken ct = default);
    /// <summary>Supplier dropdown.</summary>
    Task<IReadOnlyList<CateringOptionDto>> GetSuppliersAsync(CancellationToken ct = default);

    // ---- checklist (staged, done-by) ----
    Task SetChecklistItemAsync(int itemId, bool done, string? doneBy, CancellationToken ct = default);
    /// <summary>
    /// stage groups the item on the staged checklist. The returned id is what SetChecklistItemAsync
    /// and RemoveChecklistItemAsync take.
    /// </summary>
    Task<int> AddChecklistItemAsync(int eventId, string stage, string task, CancellationToken ct = default);
    Task RemoveChecklistItemAsync(int itemId, CancellationToken ct = default);

    /// <summary>Stamps DispatchedAt/By/Notes (audited).</summary>
    Task<CateringEventDto> MarkDispatchedAsync(int eventId, string by, string? notes, CancellationToken ct = default);

    // ---- compact on-demand operational resources ----
    /// <summary>Kitchen / decorations / supervisor / transport / commission for an event.</summary>
    Task<CateringResourcesDto> GetResourcesAsync(int eventId, CancellationToken ct = default);

    // ---- event sheet (the operational document the owner distributes) ----
    Task<CateringPrintFileDto> RenderEventSheetAsync(int eventId, BillShopDto shop, string language,
                                                     IReadOnlyDictionary<string, string> words, CancellationToken ct = default);

    // ---- per-document rendering (one saved snapshot per number: reprint reproduces) ----
    Task<CateringPrintFileDto> RenderBillAsync(int eventId, BillShopDto shop, string language,
                                               IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>
    /// Sends the event bill to phone, as SendQuotationAsync does for the quotation. A reprint
    /// reproduces the saved snapshot.
    /// </summary>
    Task<string> SendBillAsync(int eventId, string phone, BillShopDto shop, string language,
                               IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>
    /// Keyed by paymentId rather than eventId: each payment has its own receipt.
    /// </summary>
    Task<CateringPrintFileDto> RenderReceiptAsync(int paymentId, BillShopDto shop, string language,
                                                  IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>
    /// guests is the same optional head count that GetKitchenSheetAsync takes.
    /// </summary>
    Task<CateringPrintFileDto> RenderKitchenSheetAsync(int eventId, int? guests, BillShopDto shop, string language,
                                                       IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
    /// <summary>
    /// Prints the aggregated needs from GetPurchaseListAsync for the same date window.
    /// </summary>
    Task<CateringPrintFileDto> RenderPurchaseListAsync(DateTime fromDate, DateTime toDate, BillShopDto shop, string language,
                                                       IReadOnlyDictionary<string, string> words, CancellationToken ct = default);
}
