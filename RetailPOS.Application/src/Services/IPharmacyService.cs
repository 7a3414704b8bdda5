using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Optional Pharmacy module — all four features (medical-rep
/// visit, doctor commission, drug safety checks, campaign tracking) are off
/// by default and independently toggled from within the module screen.
/// </summary>
public interface IPharmacyService
{
    /// <summary>
    /// The feature flags in these settings gate the product-info UI and decide which CheckSaleAsync
    /// alert types run.
    /// </summary>
    Task<PharmacySettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving settings changes CheckSaleAsync output directly, since each alert type is skipped
    /// when its flag is off.
    /// </summary>
    Task SaveSettingsAsync(PharmacySettingsDto dto, CancellationToken ct = default);

    /// <summary>
    /// Drug Safety Check — returns advisory alerts only, never
    /// blocks the caller. Each alert type is skipped when its feature flag
    /// is off. <c>MaxPriceExceeded</c> resolves its boundary from one of
    /// three sources: the OTC/Branded/Scheduled-H "Policy"
    /// ceiling (<see cref="PharmacySettingsDto.MaxOtcPrice"/> /
    /// <see cref="PharmacySettingsDto.MaxBrandedPrice"/> /
    /// <see cref="PharmacySettingsDto.MaxScheduledHPrice"/>) when the sold
    /// batch has a matching <see cref="PharmacyDrugClassification"/>, else
    /// the master's own <see cref="PharmacySettingsDto.DefaultMaxRetailPrice"/>,
    /// else the product's own <see cref="SaveProductPharmacyFieldsAsync"/>
    /// MRP — never throws just because the drug has no classification.
    /// <c>MaxDiscountExceeded</c> reads <see cref="PharmacySettingsDto.StockistMarginPct"/>
    /// from <paramref name="request"/> only, per the margin contract — never
    /// falls back to any default/other source.
    /// </summary>
    Task<IReadOnlyList<PharmacyAlertDto>> CheckSaleAsync(PharmacyCheckRequestDto request, CancellationToken ct = default);

    /// Stock batches for the product picker's batch dropdown.
    Task<IReadOnlyList<PharmacyBatchOptionDto>> GetBatchOptionsAsync(int productId, CancellationToken ct = default);

    /// Rack location / MRP / dosage / counselling / generic for a
    /// selected product — the feature-flag gating happens in the UI against
    /// <see cref="GetSettingsAsync"/>'s result.
    Task<PharmacyProductInfoDto> GetProductInfoAsync(int productId, CancellationToken ct = default);

    /// Tablet/Capsule/Strip/Box multi-unit price grid
    /// — reuses the existing <c>UnitId</c>, no new unit table.
    Task<IReadOnlyList<ProductUnitPriceDto>> GetUnitPricesAsync(int productId, CancellationToken ct = default);
    /// <summary>
    /// Write counterpart of GetUnitPricesAsync. It takes the whole price list for one product in a
    /// single call, keyed on the existing UnitId.
    /// </summary>
    Task SaveUnitPricesAsync(int productId, IReadOnlyList<UnitPriceInputDto> prices, CancellationToken ct = default);

    /// Rack location / MaxRetailPrice / DefaultDosage /
    /// CounsellingNotes / DrugGeneric are stored directly on <c>Product</c>
    /// now ("keep additive fields directly on Product") —
    /// <paramref name="drugGenericId"/> 0/null clears the association.
    Task SaveProductPharmacyFieldsAsync(int productId, string rackLocation, decimal? maxRetailPrice, string defaultDosage, string counsellingNotes, int? drugGenericId, CancellationToken ct = default);

    /// Drug generic master — reuses the existing <c>DrugGenerics</c> table
    /// (DbSeeder comment: "absorbed/renamed rather than duplicated").
    Task<IReadOnlyList<DrugGenericDto>> GetGenericsAsync(string search = null, bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// The id is passed beside the dto and the saved row's int id comes back; GetGenericsAsync
    /// reads the same DrugGenerics rows.
    /// </summary>
    Task<int> SaveGenericAsync(int id, UpsertDrugGenericDto dto, CancellationToken ct = default);

    /// One-by-one lookup-name -> master-row resolution reuses
    /// <see cref="ILookupResolver"/> (the shared backend resolver).
    /// Bulk import of the product catalog (with generic
    /// names) goes through <see cref="ImportGenericsFromProductsAsync"/>; a
    /// generic importer from an external source file remains deferred.
    /// </summary>
    Task<int> ImportGenericsFromProductsAsync(CancellationToken ct = default);

    /// <summary>
    /// Alternative-medicine lookup — other products sharing the same generic,
    /// with their stock in the given warehouse for availability display.
    /// </summary>
    Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(int productId, int warehouseId = 0, CancellationToken ct = default);

    /// <summary>
    /// Expiry batch list for the Expiry screen: batches expiring within
    /// <paramref name="daysAhead"/> days (in the past included), with remaining
    /// positive stock in sellable warehouses.
    /// </summary>
    Task<IReadOnlyList<ExpiryBatchDto>> GetExpiryListAsync(int daysAhead, bool includeExpired = true, CancellationToken ct = default);

    /// <summary>
    /// Expiry write-off: removes the batch's remaining stock from every
    /// warehouse, posts an inventory revaluation (Inventory -> Expense 911),
    /// settles any supplier balance, and archives the entry.
    /// </summary>
    Task<ExpiryActionResultDto> WriteOffAsync(ExpiryWriteOffDto dto, int userId, CancellationToken ct = default);

    /// <summary>
    /// Expiry return to supplier: removes the batch's stock, posts a debit note
    /// crediting inventory and reducing the supplier's balance, and archives.
    /// </summary>
    Task<ExpiryActionResultDto> ReturnToSupplierAsync(ExpiryReturnDto dto, int userId, CancellationToken ct = default);

    /// Patient autocomplete (autostatus Patient/Both + General search).
    Task<IReadOnlyList<PharmacyPatientOptionDto>> SearchPatientsAsync(string text, CancellationToken ct = default);

    /// "quick add" — creates a Patient (LookupEntries) from the sales
    /// invoice/prescription screens without leaving the form.
    Task<PharmacyPatientOptionDto> QuickAddPatientAsync(QuickPatientDto dto, CancellationToken ct = default);

    /// Doctor catalogue search/quick-add reuses the same LookupEntries master
    /// (SupplierAccount.cs:82 — no separate Doctor table).
    Task<IReadOnlyList<PharmacyDoctorOptionDto>> SearchDoctorsAsync(string text, CancellationToken ct = default);
    /// <summary>
    /// Quick-add counterpart of SearchDoctorsAsync, stored in the same LookupEntries master as
    /// patients, with no separate Doctor table.
    /// </summary>
    Task<PharmacyDoctorOptionDto> QuickAddDoctorAsync(QuickDoctorDto dto, CancellationToken ct = default);

    /// Medication history — by patient id when known, otherwise a
    /// case-insensitive free-text name match (walk-in name typed on the invoice).
    Task<IReadOnlyList<MedicationHistoryRowDto>> GetMedicationHistoryAsync(int? patientId, string patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// Refill / reminder list: lines whose supply ends within
    /// <paramref name="daysAhead"/> days of today.
    Task<IReadOnlyList<RefillDueDto>> GetRefillsDueAsync(int daysAhead, CancellationToken ct = default);

    /// Next Refill Date + Auto Reminder flag on an existing line.
    Task SetRefillsAsync(SetRefillsDto dto, CancellationToken ct = default);

    /// Stamps the line READY (sets ReminderSentAt; idempotent).
    Task MarkReminderSentAsync(int prescriptionId, CancellationToken ct = default);

    /// <summary>Reorder level list: products below MinStockLevel.</summary>
    Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(int warehouseId, int salesDays, int coverDays, bool onlyNeeded = true, CancellationToken ct = default);

    /// <summary>Create PO from suggestions (grouped by product supplier role).</summary>
    Task<IReadOnlyList<string>> CreateReorderOrdersAsync(CreateReorderOrdersDto dto, CancellationToken ct = default);

    /// <summary>Supplier shortage book list.</summary>
    Task<IReadOnlyList<ShortageBookEntryDto>> GetShortagesAsync(bool openOnly = true, CancellationToken ct = default);

    /// <summary>+Shortage saves into the same ClaimEntries table.</summary>
    Task<int> AddShortageAsync(AddShortageDto dto, CancellationToken ct = default);

    /// <summary>Shortage status workflow (Pending/Claimed/Collected/Closed).</summary>
    Task SetShortageStatusAsync(int id, string status, CancellationToken ct = default);

    /// <summary>Fridge temperature log.</summary>
    Task<IReadOnlyList<FridgeTemperatureDto>> GetFridgeLogAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Adds one reading; readings are read back only through GetFridgeLogAsync's date range.
    /// </summary>
    Task<int> AddFridgeReadingAsync(AddFridgeTemperatureDto dto, CancellationToken ct = default);

    /// <summary>Drug label reprint from a pharmacy invoice's DispensingMovements.</summary>
    Task<IReadOnlyList<DrugLabelDto>> GetLabelsAsync(int salesInvoiceId, CancellationToken ct = default);

    /// Test panel catalog — not a lab integration.
    Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// This panel catalog belongs to the pharmacy module and is separate from ILabService's panels,
    /// not a lab integration. The id is passed beside the dto.
    /// </summary>
    Task<int> SavePanelAsync(int id, UpsertPharmacyPanelDto dto, CancellationToken ct = default);

    /// Insurance claim list — reads the shared `Claims`
    /// table (one table, do not add a second).
    Task<IReadOnlyList<InsuranceClaimDto>> GetClaimsAsync(int? insurerCustomerId, string status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Changes the status of a claim listed by GetClaimsAsync from the shared Claims table.
    /// </summary>
    Task UpdateClaimStatusAsync(UpdateClaimStatusDto dto, CancellationToken ct = default);

    /// GS1 modernization: parses a scanned
    /// value — GS1 Data Matrix (`01`/`21`/`17`/`10` AIs) when present, plain
    /// GTIN-13 passthrough otherwise (backward compatibility).
    Task<Gs1PackDto> ParsePackAsync(string rawScan, CancellationToken ct = default);

    /// Pack code lookup for the sales screen — resolves a product by
    /// GTIN first, falling back to the ProductCodes-migrated integer barcode.
    /// GTIN is informational only, never a stock key.
    Task<PackSerialDto> FindPackAsync(string gtin, string serialNo, CancellationToken ct = default);

    /// DRAP track & trace event log — returns empty when
    /// `Pharmacy.DrapDispatchMode` is `File` (no DRAP web-service adapter).
    Task<IReadOnlyList<TrackTraceEventDto>> GetTrackTraceEventsAsync(string status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Takes ids of events listed by GetTrackTraceEventsAsync and returns the export as a string.
    /// </summary>
    Task<string> ExportTrackTraceAsync(IReadOnlyList<int> eventIds, CancellationToken ct = default);
    /// <summary>
    /// Marking sent is a separate call from exporting, so an export can be produced again before
    /// events are marked.
    /// </summary>
    Task MarkTrackTraceSentAsync(MarkTrackTraceSentDto dto, CancellationToken ct = default);

    /// Drug Master Excel import — one workbook,
    /// no per-category columns: the drug row, its generic link and its
    /// class all come off this single sheet's Category cell.
    Task<ImportResultDto> ImportDrugMasterAsync(byte[] content, string fileName, bool updateExisting, int userId, CancellationToken ct = default);

    /// Claim list CSV export — same filter semantics as
    /// <see cref="GetClaimsAsync"/>, one row per dispensed line.
    Task<string> ExportClaimsCsvAsync(int? insurerCustomerId, string status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// Drug interaction master — list, save and Excel import.
    Task<IReadOnlyList<DrugInteractionDto>> GetInteractionsAsync(string search = null, CancellationToken ct = default);
    /// <summary>
    /// Same id-plus-dto save shape as generics and panels.
    /// </summary>
    Task<int> SaveInteractionAsync(int id, UpsertDrugInteractionDto dto, CancellationToken ct = default);
    /// <summary>
    /// Takes the raw file bytes and name, like ImportDrugMasterAsync, and reports the outcome in an
    /// ImportResultDto.
    /// </summary>
    Task<ImportResultDto> ImportInteractionsAsync(byte[] content, string fileName, CancellationToken ct = default);
}
