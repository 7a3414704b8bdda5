/*
 * Backs a clinic screen where a user picks a patient, doctor and medicine lines, saves them as a
 * prescription, then prints, dispenses or cancels whichever saved prescription is selected. The
 * constructor starts LoadAsync without awaiting it; that fetches the terminal's open shift, bank
 * accounts, doctors, the first search results and the recent register. The form being written
 * lives in Lines, while the saved prescription being viewed lives in Rx, with its lines copied
 * into SelectedLines. After a save, dispense or cancel, the register is reloaded, and
 * LoadRecentAsync reselects whatever Rx was showing without fetching it again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// The prescription editor, doubling as the prescription register: write one,
/// dispense it, or cancel it, with the register down the left.
///
/// Writing is free of stock and money; dispensing posts a normal sale, only
/// owed lines leave stock, and only against an open shift - and it reports
/// what changed.
/// </summary>
public partial class ClinicPrescriptionsViewModel : ObservableObject
{
    /// <summary>
    /// Label keys passed, with the "RxRpt" prefix, to ClinicDocuments.Words when the prescription
    /// is rendered; PrintAsync looks up the window title itself under "UI.RxRptRxTitle".
    /// </summary>
    public static readonly string[] WordKeys =
    {
        "RxTitle", "RxCancelled",
        "RxPatient", "RxMrn", "RxAgeGender", "RxMale", "RxFemale", "RxYears",
        "RxDoctor", "RxRegNo", "RxAllergies", "RxBp", "RxTemp", "RxPulse", "RxWeight",
        "RxDiagnosis", "RxMedicine", "RxDose", "RxFrequency", "RxDuration",
        "RxInstructions", "RxDays", "RxAdvice", "RxFollowUp", "RxSignature", "RxPage"
    };

    private readonly IClinicalApiClient _api;
    private readonly IClinicApiClient _clinic;
    private readonly IShiftApiClient _shiftApi;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly LocalizationService? _loc;
    private readonly IA4InvoicePrintService? _print;
    private readonly IAccountingApiClient? _accountingApi;

    /// <summary>
    /// Sent as the dispensed sale's payment mode; "Credit" is the one mode for which DispenseAsync
    /// sends no bank account id.
    /// </summary>
    public IReadOnlyList<string> PaymentModes { get; } =
        new[] { "Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque", "Credit" };

    public BankAccountChoice BankChoice { get; } = new();
    public ObservableCollection<ClinicPatientDto> PatientResults { get; } = new();
    public ObservableCollection<ClinicDoctorDto> Doctors { get; } = new();
    public ObservableCollection<MedicineOptionDto> MedicineResults { get; } = new();
    public ObservableCollection<RxLineRowViewModel> Lines { get; } = new();
    public ObservableCollection<RxListItemDto> Recent { get; } = new();
    public ObservableCollection<RxLineDto> SelectedLines { get; } = new();

    /// <summary>Where the prescription's pages are put up - injected so the
    /// view model stays off the window.</summary>
    public Func<IReadOnlyList<byte[]>, string, string?, Task> ShowPages { get; set; }
        = ClinicDocuments.ShowPages;

    [ObservableProperty] private ClinicPatientDto? patient;
    [ObservableProperty] private ClinicDoctorDto? doctor;
    [ObservableProperty] private string? diagnosis;
    [ObservableProperty] private string? advice;
    [ObservableProperty] private DateTime? followUpDate;

    /// <summary>The payment the dispensed sale is taken with; the bank
    /// account choice follows it.</summary>
    [ObservableProperty] private string paymentMode = "Cash";

    /// <summary>
    /// LoadAsync calls SetMode again after the accounts load, so the choice matches the current
    /// mode even if it changed earlier.
    /// </summary>
    partial void OnPaymentModeChanged(string value) => BankChoice.SetMode(value);

    [ObservableProperty] private RxListItemDto? selectedRx;

    /// <summary>
    /// Changing Rx raises change notices for HasRx, CanDispense and CanCancelRx, so buttons bound
    /// to them re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRx), nameof(CanDispense), nameof(CanCancelRx))]
    private RxDto? rx;
    /// <summary>
    /// Null means no open shift was found for this terminal, and DispenseAsync then refuses. It is
    /// set only in LoadAsync, so a shift opened later is seen only after LoadAsync runs again.
    /// </summary>
    [ObservableProperty] private int? openShiftId;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ClinicPrescriptionsViewModel(IClinicalApiClient api, IClinicApiClient clinic, IShiftApiClient shiftApi,
        PermissionContext permissions, UserSessionService session,
        LocalizationService? loc = null, IA4InvoicePrintService? print = null,
        IAccountingApiClient? accountingApi = null)
    {
        _api = api; _clinic = clinic; _shiftApi = shiftApi;
        _permissions = permissions; _session = session;
        _loc = loc; _print = print;
        _accountingApi = accountingApi;

        // Not awaited; LoadAsync catches its own exceptions into StatusMessage, so a failure shows
        // as a message, not an exception from the constructor.
        _ = LoadAsync();
    }

    /// <summary>Writing, dispensing and cancelling are all gated on the clinic module.</summary>
    public bool CanWrite => _permissions.CanAdd(PermissionModule.Clinic);

    public bool HasRx => Rx is not null;

    /// <summary>Only an active prescription with a stocked line still owed.</summary>
    public bool CanDispense => Rx is { State: "Active" } r
        && r.Lines.Any(l => l.ProductId.HasValue && l.Quantity > l.QuantityDispensed)
        && CanWrite;

    /// <summary>Only while nothing has been dispensed - cancelling one that has
    /// would hand back stock that left.</summary>
    public bool CanCancelRx => Rx is { State: "Active" } r
        && r.Lines.All(l => l.QuantityDispensed == 0)
        && CanWrite;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Steps run in order, and an exception stops the rest, so anything already loaded
            // stays while later lists stay empty.
            OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (_accountingApi is not null)
            {
                await BankChoice.LoadAsync(_accountingApi);
                BankChoice.SetMode(PaymentMode);
            }
            // Doctors are fetched only while the list is empty, so running Load again does not add
            // duplicates.
            if (Doctors.Count == 0)
            {
                foreach (var d in await _clinic.GetDoctorsAsync(false)) Doctors.Add(d);
            }
            await SearchPatientsAsync();
            await SearchMedicinesAsync();
            await LoadRecentAsync();
        }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; }
    }

    // ---- search --------------------------
    [ObservableProperty] private string patientSearch = string.Empty;
    /// <summary>
    /// Each change of the text starts a new search without awaiting it; the results list is cleared
    /// and refilled when the search returns.
    /// </summary>
    partial void OnPatientSearchChanged(string value) => _ = SearchPatientsAsync();

    private async Task SearchPatientsAsync()
    {
        try
        {
            var hits = await _clinic.SearchPatientsAsync(PatientSearch);
            PatientResults.Clear();
            foreach (var p in hits) PatientResults.Add(p);
        }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; }
    }

    // ---- the two kinds of line ------------
    [ObservableProperty] private string medicineSearch = string.Empty;
    partial void OnMedicineSearchChanged(string value) => _ = SearchMedicinesAsync();

    private async Task SearchMedicinesAsync()
    {
        try
        {
            var hits = await _api.SearchMedicinesAsync(MedicineSearch);
            MedicineResults.Clear();
            foreach (var h in hits) MedicineResults.Add(h);
        }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; }
    }

    [RelayCommand]
    private void AddMedicine(MedicineOptionDto? medicine)
    {
        if (medicine is null) return;
        // A catalogue row keeps the medicine, whose Id is sent on save; a free-text row has none,
        // so its Id goes as null.
        Lines.Add(new RxLineRowViewModel(medicine, medicine.Name));
    }

    [RelayCommand]
    private void AddFreeText() => Lines.Add(new RxLineRowViewModel(medicine: null, string.Empty));

    [RelayCommand]
    private void RemoveLine(RxLineRowViewModel? line) { if (line is not null) Lines.Remove(line); }

    // ---- saved prescriptions --------------
    async partial void OnSelectedRxChanged(RxListItemDto? value)
    {
        // Skips the fetch while LoadRecentAsync restores the selection; clearing the selection
        // leaves Rx as it was.
        if (_selectedRxSilently || value is null) return;
        try { Rx = await _api.GetPrescriptionAsync(value.Id); SelectedLines.Clear(); if (Rx is not null) foreach (var l in Rx.Lines) SelectedLines.Add(l); }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; }
    }

    private async Task LoadRecentAsync()
    {
        var keep = Rx?.Id;
        // The register spans DateTime.Today minus 14 days up to DateTime.Today.
        var all = await _api.GetPrescriptionsAsync(DateTime.Today.AddDays(-14), DateTime.Today);
        Recent.Clear();
        foreach (var r in all) Recent.Add(r);

        // Restores the prescription shown before the reload with the flag raised, so
        // OnSelectedRxChanged does not fetch it again. If it is no longer in the window, the
        // selection is not restored.
        if (keep is int id && Recent.FirstOrDefault(r => r.Id == id) is { } found)
        {
            _selectedRxSilently = true;
            SelectedRx = found;
            _selectedRxSilently = false;
        }
    }
    /// <summary>
    /// True only while LoadRecentAsync reassigns SelectedRx.
    /// </summary>
    private bool _selectedRxSilently;

    // ---- writing -------------------------
    // Sent with each save so a request that died mid-flight cannot be
    // answered with a second, identical prescription. Renewed once one
    // saves, so clicking Save again writes a NEW one.
    private string _requestKey = Guid.NewGuid().ToString("N");

    /// <summary>
    /// " 7 " gives 7; an empty entry or text such as "a week" gives null.
    /// </summary>
    private static int? Days(string? s) => int.TryParse(s?.Trim(), out var d) ? d : null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // These checks run before IsBusy is set, so a rejected save never shows as busy.
        if (!CanWrite) { StatusMessage = "You don't have permission to write prescriptions."; return; }
        if (Patient is null) { StatusMessage = "Choose the patient."; return; }
        if (Lines.Count == 0) { StatusMessage = "Add at least one medicine."; return; }

        IsBusy = true;
        try
        {
            // A quantity that does not parse as a decimal in the current culture is sent as 0; for
            // example, an empty box gives 0.
            var lines = Lines.Select(l => new RxLineInputDto(
                l.Medicine?.Id,
                l.MedicineName,
                l.Dosage,
                l.Frequency,
                Days(l.Days),
                l.Instructions,
                decimal.TryParse(l.Quantity, out var q) ? q : 0)).ToList();

            // Doctor is optional and sent as a null id when none is chosen.
            var created = await _api.CreatePrescriptionAsync(new CreateRxDto(
                _requestKey,
                Patient.Id, Doctor?.Id, null,
                Diagnosis, Advice, FollowUpDate,
                lines));

            // Answer the NEXT save with a new key.
            _requestKey = Guid.NewGuid().ToString("N");

            StatusMessage = $"Prescription {created.RxNo} saved.";
            // Patient and Doctor stay chosen, so the next prescription for the same patient needs
            // no reselection.
            Lines.Clear(); Diagnosis = Advice = null; FollowUpDate = null;
            await LoadRecentAsync();
            // The flag is false here, so this selection fires OnSelectedRxChanged, which loads the
            // new prescription into Rx and SelectedLines.
            SelectedRx = Recent.FirstOrDefault(r => r.Id == created.Id);
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (Rx is null) return;
        try
        {
            // Fetches shop details, renders the prescription on the server in the current
            // language, then hands the pages to ShowPages. The title falls back to "Prescription"
            // when no localization service is given or the key is missing.
            var shop = await ClinicDocuments.ShopAsync(_print);
            var file = await _api.RenderPrescriptionAsync(Rx.Id, shop, ClinicDocuments.Language(_loc), ClinicDocuments.Words(_loc, "RxRpt", WordKeys));
            await ShowPages(file.Pages, $"{_loc?["UI.RxRptRxTitle"] ?? "Prescription"} {Rx.RxNo}", Rx.RxNo);
        }
        catch (Exception ex) { StatusMessage = $"Could not show the prescription: {ex.Message}"; }
    }

    // ---- dispensing ----------------------
    [RelayCommand]
    private async Task DispenseAsync()
    {
        if (Rx is null) return;
        // CanDispense is checked again because the command can run while bound button state is
        // stale.
        if (!CanDispense) { StatusMessage = "Nothing to dispense, or you don't have permission."; return; }
        if (OpenShiftId is null) { StatusMessage = "No shift is open on this PC. Open a shift before dispensing - it is a real sale."; return; }

        IsBusy = true;
        try
        {
            // Every field apart from the prescription id comes from this screen: the open shift,
            // the session user (0 if none), the payment mode and the bank account for that mode.
            var result = await _api.DispenseAsync(new DispenseRxDto(
                Rx.Id, LineIds: null, OpenShiftId.Value, _session.UserId.GetValueOrDefault(),
                PaymentMode,
                PaymentReference: null,
                PaymentMode == "Credit" ? null : BankChoice.IdFor(PaymentMode)));

            StatusMessage = $"Dispensed {result.LinesDispensed} medicine(s) - invoice {result.InvoiceNo}, total {result.NetTotal:N2}.";

            // Reloads so the new QuantityDispensed values feed CanDispense and CanCancelRx; after
            // a partial dispense, for example, cancelling is no longer offered.
            Rx = await _api.GetPrescriptionAsync(Rx.Id);
            SelectedLines.Clear();
            if (Rx is not null) foreach (var l in Rx.Lines) SelectedLines.Add(l);
            await LoadRecentAsync();
        }
        catch (Exception ex) { StatusMessage = $"Could not dispense: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CancelRxAsync()
    {
        // Unlike dispensing, a blocked cancel returns without a message.
        if (Rx is null || !CanCancelRx) return;
        try
        {
            // The returned prescription replaces Rx, and its notifications update both buttons
            // once the state is no longer Active.
            Rx = await _api.CancelPrescriptionAsync(Rx.Id);
            StatusMessage = $"Prescription {Rx.RxNo} cancelled.";
            await LoadRecentAsync();
        }
        catch (Exception ex) { StatusMessage = $"Could not cancel: {ex.Message}"; }
    }
}
