/*
 * Forwards every pharmacy operation to the application service, one call per method, with no
 * mapping, awaiting or validation here. It covers settings, sale checks, batches, unit prices,
 * generics, expiry actions, patients and doctors, refills, reordering, shortages, fridge logs,
 * labels, panels, claims, pack scanning and track-and-trace, and drug-master and interaction
 * imports. Exceptions and cancellation pass through unchanged.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// IPharmacyApiClient backed directly by the application's PharmacyService.
/// </summary>
public class DirectPharmacyApiClient : IPharmacyApiClient
{
    /// <summary>
    /// Injected service shared by every method in this class.
    /// </summary>
    private readonly RetailPOS.Application.Services.IPharmacyService _service;

    public DirectPharmacyApiClient(RetailPOS.Application.Services.IPharmacyService service)
    {
        _service = service;
    }

    /// <summary>
    /// Settings are read and saved as one DTO with no merging here.
    /// </summary>
    public Task<PharmacySettingsDto> GetSettingsAsync(CancellationToken ct = default) => _service.GetSettingsAsync(ct);
    public Task SaveSettingsAsync(PharmacySettingsDto dto, CancellationToken ct = default) => _service.SaveSettingsAsync(dto, ct);
    /// <summary>
    /// The alert list comes straight from the service; this class adds or removes nothing.
    /// </summary>
    public Task<IReadOnlyList<PharmacyAlertDto>> CheckSaleAsync(PharmacyCheckRequestDto request, CancellationToken ct = default) => _service.CheckSaleAsync(request, ct);
    public Task<IReadOnlyList<PharmacyBatchOptionDto>> GetBatchOptionsAsync(int productId, CancellationToken ct = default) => _service.GetBatchOptionsAsync(productId, ct);
    public Task<PharmacyProductInfoDto?> GetProductInfoAsync(int productId, CancellationToken ct = default) => _service.GetProductInfoAsync(productId, ct);
    public Task<IReadOnlyList<ProductUnitPriceDto>> GetUnitPricesAsync(int productId, CancellationToken ct = default) => _service.GetUnitPricesAsync(productId, ct);
    public Task SaveUnitPricesAsync(int productId, IReadOnlyList<UnitPriceInputDto> prices, CancellationToken ct = default) => _service.SaveUnitPricesAsync(productId, prices, ct);
    /// <summary>
    /// Each nullable field is forwarded as given, so what null means for a field is decided by the
    /// service.
    /// </summary>
    public Task SaveProductPharmacyFieldsAsync(int productId, string? rackLocation, decimal? maxRetailPrice, string? defaultDosage, string? counsellingNotes, int? drugGenericId, CancellationToken ct = default) => _service.SaveProductPharmacyFieldsAsync(productId, rackLocation, maxRetailPrice, defaultDosage, counsellingNotes, drugGenericId, ct);
    /// <summary>
    /// The defaults here apply only when the caller holds the concrete class; a call through
    /// IPharmacyApiClient uses that interface's default values.
    /// </summary>
    public Task<IReadOnlyList<DrugGenericDto>> GetGenericsAsync(string? search = null, bool includeInactive = false, CancellationToken ct = default) => _service.GetGenericsAsync(search, includeInactive, ct);
    public Task<int> SaveGenericAsync(int id, UpsertDrugGenericDto dto, CancellationToken ct = default) => _service.SaveGenericAsync(id, dto, ct);
    public Task<int> ImportGenericsFromProductsAsync(CancellationToken ct = default) => _service.ImportGenericsFromProductsAsync(ct);
    /// <summary>
    /// warehouseId defaults to 0 here, and the service decides what 0 selects. The interface
    /// default rules for optional parameters apply.
    /// </summary>
    public Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(int productId, int warehouseId = 0, CancellationToken ct = default) => _service.GetAlternativesAsync(productId, warehouseId, ct);
    /// <summary>
    /// daysAhead is forwarded unchecked, and includeExpired defaults to true.
    /// </summary>
    public Task<IReadOnlyList<ExpiryBatchDto>> GetExpiryListAsync(int daysAhead, bool includeExpired = true, CancellationToken ct = default) => _service.GetExpiryListAsync(daysAhead, includeExpired, ct);
    /// <summary>
    /// The userId is passed with the write-off and the return so the service can record who acted.
    /// </summary>
    public Task<ExpiryActionResultDto> WriteOffAsync(ExpiryWriteOffDto dto, int userId, CancellationToken ct = default) => _service.WriteOffAsync(dto, userId, ct);
    public Task<ExpiryActionResultDto> ReturnToSupplierAsync(ExpiryReturnDto dto, int userId, CancellationToken ct = default) => _service.ReturnToSupplierAsync(dto, userId, ct);
    public Task<IReadOnlyList<PharmacyPatientOptionDto>> SearchPatientsAsync(string text, CancellationToken ct = default) => _service.SearchPatientsAsync(text, ct);
    public Task<PharmacyPatientOptionDto> QuickAddPatientAsync(QuickPatientDto dto, CancellationToken ct = default) => _service.QuickAddPatientAsync(dto, ct);
    public Task<IReadOnlyList<PharmacyDoctorOptionDto>> SearchDoctorsAsync(string text, CancellationToken ct = default) => _service.SearchDoctorsAsync(text, ct);
    public Task<PharmacyDoctorOptionDto> QuickAddDoctorAsync(QuickDoctorDto dto, CancellationToken ct = default) => _service.QuickAddDoctorAsync(dto, ct);
    /// <summary>
    /// Either patientId or patientName may be null; which one takes priority is up to the service.
    /// </summary>
    public Task<IReadOnlyList<MedicationHistoryRowDto>> GetMedicationHistoryAsync(int? patientId, string? patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => _service.GetMedicationHistoryAsync(patientId, patientName, fromDate, toDate, ct);
    public Task<IReadOnlyList<RefillDueDto>> GetRefillsDueAsync(int daysAhead, CancellationToken ct = default) => _service.GetRefillsDueAsync(daysAhead, ct);
    public Task SetRefillsAsync(SetRefillsDto dto, CancellationToken ct = default) => _service.SetRefillsAsync(dto, ct);
    public Task MarkReminderSentAsync(int prescriptionId, CancellationToken ct = default) => _service.MarkReminderSentAsync(prescriptionId, ct);
    /// <summary>
    /// salesDays and coverDays go through unchecked, and onlyNeeded defaults to true. The service
    /// does the suggestion arithmetic.
    /// </summary>
    public Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(int warehouseId, int salesDays, int coverDays, bool onlyNeeded = true, CancellationToken ct = default) => _service.GetReorderSuggestionsAsync(warehouseId, salesDays, coverDays, onlyNeeded, ct);
    /// <summary>
    /// Returns the strings the service produces for the orders it creates.
    /// </summary>
    public Task<IReadOnlyList<string>> CreateReorderOrdersAsync(CreateReorderOrdersDto dto, CancellationToken ct = default) => _service.CreateReorderOrdersAsync(dto, ct);
    /// <summary>
    /// openOnly defaults to true.
    /// </summary>
    public Task<IReadOnlyList<ShortageBookEntryDto>> GetShortagesAsync(bool openOnly = true, CancellationToken ct = default) => _service.GetShortagesAsync(openOnly, ct);
    public Task<int> AddShortageAsync(AddShortageDto dto, CancellationToken ct = default) => _service.AddShortageAsync(dto, ct);
    /// <summary>
    /// The status goes through as free text; the service checks which values are allowed.
    /// </summary>
    public Task SetShortageStatusAsync(int id, string status, CancellationToken ct = default) => _service.SetShortageStatusAsync(id, status, ct);
    public Task<IReadOnlyList<FridgeTemperatureDto>> GetFridgeLogAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default) => _service.GetFridgeLogAsync(fromDate, toDate, ct);
    public Task<int> AddFridgeReadingAsync(AddFridgeTemperatureDto dto, CancellationToken ct = default) => _service.AddFridgeReadingAsync(dto, ct);
    public Task<IReadOnlyList<DrugLabelDto>> GetLabelsAsync(int salesInvoiceId, CancellationToken ct = default) => _service.GetLabelsAsync(salesInvoiceId, ct);
    public Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(bool includeInactive = false, CancellationToken ct = default) => _service.GetPanelsAsync(includeInactive, ct);
    public Task<int> SavePanelAsync(int id, UpsertPharmacyPanelDto dto, CancellationToken ct = default) => _service.SavePanelAsync(id, dto, ct);
    public Task<IReadOnlyList<InsuranceClaimDto>> GetClaimsAsync(int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => _service.GetClaimsAsync(insurerCustomerId, status, fromDate, toDate, ct);
    public Task UpdateClaimStatusAsync(UpdateClaimStatusDto dto, CancellationToken ct = default) => _service.UpdateClaimStatusAsync(dto, ct);
    /// <summary>
    /// The raw scan string goes through untouched; all parsing happens in the service.
    /// </summary>
    public Task<Gs1PackDto> ParsePackAsync(string rawScan, CancellationToken ct = default) => _service.ParsePackAsync(rawScan, ct);
    /// <summary>
    /// Either gtin or serialNo may be null, and a null result means the service found no match.
    /// </summary>
    public Task<PackSerialDto?> FindPackAsync(string? gtin, string? serialNo, CancellationToken ct = default) => _service.FindPackAsync(gtin, serialNo, ct);
    public Task<IReadOnlyList<TrackTraceEventDto>> GetTrackTraceEventsAsync(string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => _service.GetTrackTraceEventsAsync(status, fromDate, toDate, ct);
    /// <summary>
    /// The ids are forwarded as given, and the export comes back as a single string.
    /// </summary>
    public Task<string> ExportTrackTraceAsync(IReadOnlyList<int> eventIds, CancellationToken ct = default) => _service.ExportTrackTraceAsync(eventIds, ct);
    public Task MarkTrackTraceSentAsync(MarkTrackTraceSentDto dto, CancellationToken ct = default) => _service.MarkTrackTraceSentAsync(dto, ct);
    /// <summary>
    /// File bytes and name go through as given, and updateExisting and userId control how the
    /// service applies the import.
    /// </summary>
    public Task<ImportResultDto> ImportDrugMasterAsync(byte[] content, string fileName, bool updateExisting, int userId, CancellationToken ct = default) => _service.ImportDrugMasterAsync(content, fileName, updateExisting, userId, ct);
    /// <summary>
    /// Uses the same filters as GetClaimsAsync and returns the CSV text from the service.
    /// </summary>
    public Task<string> ExportClaimsCsvAsync(int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => _service.ExportClaimsCsvAsync(insurerCustomerId, status, fromDate, toDate, ct);
    public Task<IReadOnlyList<DrugInteractionDto>> GetInteractionsAsync(string? search = null, CancellationToken ct = default) => _service.GetInteractionsAsync(search, ct);
    public Task<int> SaveInteractionAsync(int id, UpsertDrugInteractionDto dto, CancellationToken ct = default) => _service.SaveInteractionAsync(id, dto, ct);
    /// <summary>
    /// Unlike the drug-master import, this takes no update flag or userId.
    /// </summary>
    public Task<ImportResultDto> ImportInteractionsAsync(byte[] content, string fileName, CancellationToken ct = default) => _service.ImportInteractionsAsync(content, fileName, ct);
}
