/*
 * Gathers the client's pharmacy calls behind one interface. Settings are read and saved as one
 * PharmacySettingsDto, and sale-time checks return alerts. Per-product data covers batches, unit
 * prices, pharmacy fields and alternatives. Masters such as generics, panels and interactions are
 * saved through an int id plus an upsert DTO. Expiring stock is written off or returned. Reports,
 * claims, fridge readings and track-and-trace events are filtered by date ranges.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the pharmacy module: settings, sale checks, batches and unit prices, generics and interactions, expiry, patients and doctors, refills, reorder, shortages, fridge log, labels, panels, insurance claims and track-and-trace.</summary>
public interface IPharmacyApiClient
{
    Task<PharmacySettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(PharmacySettingsDto dto, CancellationToken ct = default);
    /// <summary>
    /// The result is a list of alerts for the request; the interface gives no separate
    /// allowed-or-blocked flag.
    /// </summary>
    Task<IReadOnlyList<PharmacyAlertDto>> CheckSaleAsync(PharmacyCheckRequestDto request, CancellationToken ct = default);
    Task<IReadOnlyList<PharmacyBatchOptionDto>> GetBatchOptionsAsync(int productId, CancellationToken ct = default);
    Task<PharmacyProductInfoDto?> GetProductInfoAsync(int productId, CancellationToken ct = default);
    Task<IReadOnlyList<ProductUnitPriceDto>> GetUnitPricesAsync(int productId, CancellationToken ct = default);
    /// <summary>
    /// Unit prices are saved for the whole product as one list of inputs and read back as
    /// ProductUnitPriceDto rows.
    /// </summary>
    Task SaveUnitPricesAsync(int productId, IReadOnlyList<UnitPriceInputDto> prices, CancellationToken ct = default);
    /// <summary>
    /// Each pharmacy field is its own nullable argument rather than a DTO, with drugGenericId as an
    /// optional generic id.
    /// </summary>
    Task SaveProductPharmacyFieldsAsync(int productId, string? rackLocation, decimal? maxRetailPrice, string? defaultDosage, string? counsellingNotes, int? drugGenericId, CancellationToken ct = default);
    Task<IReadOnlyList<DrugGenericDto>> GetGenericsAsync(string? search = null, bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Generic, panel and interaction saves share one shape: an id argument next to the upsert DTO,
    /// with an int result.
    /// </summary>
    Task<int> SaveGenericAsync(int id, UpsertDrugGenericDto dto, CancellationToken ct = default);
    Task<int> ImportGenericsFromProductsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(int productId, int warehouseId = 0, CancellationToken ct = default);
    Task<IReadOnlyList<ExpiryBatchDto>> GetExpiryListAsync(int daysAhead, bool includeExpired = true, CancellationToken ct = default);
    /// <summary>
    /// Write-off and supplier return both act on expiring stock, take the acting user's id and
    /// return an ExpiryActionResultDto.
    /// </summary>
    Task<ExpiryActionResultDto> WriteOffAsync(ExpiryWriteOffDto dto, int userId, CancellationToken ct = default);
    Task<ExpiryActionResultDto> ReturnToSupplierAsync(ExpiryReturnDto dto, int userId, CancellationToken ct = default);
    Task<IReadOnlyList<PharmacyPatientOptionDto>> SearchPatientsAsync(string text, CancellationToken ct = default);
    Task<PharmacyPatientOptionDto> QuickAddPatientAsync(QuickPatientDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<PharmacyDoctorOptionDto>> SearchDoctorsAsync(string text, CancellationToken ct = default);
    Task<PharmacyDoctorOptionDto> QuickAddDoctorAsync(QuickDoctorDto dto, CancellationToken ct = default);
    /// <summary>
    /// History can be asked for by patient id, by a name string, or both, always inside a date
    /// range.
    /// </summary>
    Task<IReadOnlyList<MedicationHistoryRowDto>> GetMedicationHistoryAsync(int? patientId, string? patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<IReadOnlyList<RefillDueDto>> GetRefillsDueAsync(int daysAhead, CancellationToken ct = default);
    Task SetRefillsAsync(SetRefillsDto dto, CancellationToken ct = default);
    Task MarkReminderSentAsync(int prescriptionId, CancellationToken ct = default);
    /// <summary>
    /// Suggestions are computed from a sales window and a cover window, both given in days, with
    /// onlyNeeded defaulting to true; CreateReorderOrdersAsync returns a list of strings.
    /// </summary>
    Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(int warehouseId, int salesDays, int coverDays, bool onlyNeeded = true, CancellationToken ct = default);
    Task<IReadOnlyList<string>> CreateReorderOrdersAsync(CreateReorderOrdersDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<ShortageBookEntryDto>> GetShortagesAsync(bool openOnly = true, CancellationToken ct = default);
    Task<int> AddShortageAsync(AddShortageDto dto, CancellationToken ct = default);
    Task SetShortageStatusAsync(int id, string status, CancellationToken ct = default);
    Task<IReadOnlyList<FridgeTemperatureDto>> GetFridgeLogAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<int> AddFridgeReadingAsync(AddFridgeTemperatureDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<DrugLabelDto>> GetLabelsAsync(int salesInvoiceId, CancellationToken ct = default);
    Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<int> SavePanelAsync(int id, UpsertPharmacyPanelDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<InsuranceClaimDto>> GetClaimsAsync(int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task UpdateClaimStatusAsync(UpdateClaimStatusDto dto, CancellationToken ct = default);
    /// <summary>
    /// ParsePackAsync reads a raw scan string into a Gs1PackDto. FindPackAsync looks a pack up by
    /// GTIN and serial, either of which may be null, and its result is nullable too.
    /// </summary>
    Task<Gs1PackDto> ParsePackAsync(string rawScan, CancellationToken ct = default);
    Task<PackSerialDto?> FindPackAsync(string? gtin, string? serialNo, CancellationToken ct = default);
    Task<IReadOnlyList<TrackTraceEventDto>> GetTrackTraceEventsAsync(string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Export takes chosen event ids and returns a string; marking events as sent is a separate
    /// call with its own DTO.
    /// </summary>
    Task<string> ExportTrackTraceAsync(IReadOnlyList<int> eventIds, CancellationToken ct = default);
    Task MarkTrackTraceSentAsync(MarkTrackTraceSentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Drug master and interaction imports take raw file bytes with the file name and return
    /// ImportResultDto; only the drug master import takes an updateExisting switch and a user id.
    /// </summary>
    Task<ImportResultDto> ImportDrugMasterAsync(byte[] content, string fileName, bool updateExisting, int userId, CancellationToken ct = default);
    Task<string> ExportClaimsCsvAsync(int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<IReadOnlyList<DrugInteractionDto>> GetInteractionsAsync(string? search = null, CancellationToken ct = default);
    Task<int> SaveInteractionAsync(int id, UpsertDrugInteractionDto dto, CancellationToken ct = default);
    Task<ImportResultDto> ImportInteractionsAsync(byte[] content, string fileName, CancellationToken ct = default);
}
