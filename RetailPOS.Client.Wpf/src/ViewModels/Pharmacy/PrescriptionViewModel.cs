/*
 * Backs the prescription entry and history screen in a WPF client, using toolkit-generated
 * observable properties and commands. The new prescription's patient, doctor, refill and line
 * fields are collected through bound properties, and typing into the lookup or product boxes
 * starts fire-and-forget searches that refill the match collections. Choosing a register entry
 * copies its details into the editable fields. Saving checks permission and required input, posts
 * one DTO, resets the form and reloads the history. The history loads once from the constructor
 * and again on each save or search command.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// Drives the Pharmacy ▸ Prescriptions screen: record a new one (with its prescribed lines), and
/// look back through past prescriptions. The medicine being prescribed is looked up in the
/// product catalogue.
/// </summary>
public partial class PrescriptionViewModel : ObservableObject
{
    private readonly IPrescriptionApiClient _prescriptionApi;
    private readonly IProductApiClient _productApi;
    private readonly PermissionContext _permissions;

    public PrescriptionViewModel(IPrescriptionApiClient prescriptionApi, IProductApiClient productApi, PermissionContext permissions, IPharmacyApiClient? pharmacyApi = null)
    {
        // May be null. HasRegisters then reports false, and the patient and doctor lookups return
        // without calling anything.
        _pharmacyApi = pharmacyApi;
        _prescriptionApi = prescriptionApi;
        _productApi = productApi;
        _permissions = permissions;

        // Default history window runs from one month back to today. For example, if today is 15
        // March, the search covers 15 February to 15 March.
        PrescriptionDate = DateTime.Today;
        SearchFromDate = DateTime.Today.AddMonths(-1);
        SearchToDate = DateTime.Today;

        // Load the history straight away rather than waiting for the user to click search.
        _ = LoadHistoryAsync();
    }

    /// <summary>
    /// Each entry holds one chosen product plus the dosage and quantity edited on the line.
    /// SavePrescriptionAsync maps each entry to one input line.
    /// </summary>
    public ObservableCollection<PrescriptionLineEntryViewModel> NewLines { get; } = new();
    public ObservableCollection<ProductListItemDto> ProductSearchResults { get; } = new();
    public ObservableCollection<PrescriptionResultDto> History { get; } = new();

    [ObservableProperty] private DateTime prescriptionDate;
    [ObservableProperty] private string patientName = string.Empty;
    [ObservableProperty] private string patientCnic = string.Empty;
    [ObservableProperty] private string patientPhone = string.Empty;
    [ObservableProperty] private string doctorName = string.Empty;
    [ObservableProperty] private string doctorLicenseNumber = string.Empty;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private string productSearchText = string.Empty;   // search box for picking a prescribed medicine
    [ObservableProperty] private DateTime searchFromDate;
    [ObservableProperty] private DateTime searchToDate;
    [ObservableProperty] private string patientSearchText = string.Empty;   // filter on the history list
    [ObservableProperty] private PrescriptionResultDto? selectedPrescription;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    // ----------------------------------------------------------- patient / doctor lookup --
    //
    // Optional register lookup — patient/doctor register entries drive typeahead.
    // None of it is required: a walk-in still keys the name free.

    private readonly IPharmacyApiClient? _pharmacyApi;

    public ObservableCollection<PharmacyPatientOptionDto> PatientMatches { get; } = new();
    public ObservableCollection<PharmacyDoctorOptionDto> DoctorMatches { get; } = new();

    [ObservableProperty] private string patientLookupText = string.Empty;
    [ObservableProperty] private string doctorLookupText = string.Empty;

    /// <summary>False when there is no pharmacy API client — the view then keeps the plain
    /// free-text patient/doctor fields.</summary>
    public bool HasRegisters => _pharmacyApi is not null;

    [ObservableProperty] private PharmacyPatientOptionDto? selectedPatient;
    [ObservableProperty] private PharmacyDoctorOptionDto? selectedDoctor;
    /// <summary>
    /// Sent clamped to zero or more; a positive value also requires RefillIntervalDays before
    /// saving.
    /// </summary>
    [ObservableProperty] private int refillsAllowed;
    [ObservableProperty] private int? refillIntervalDays;

    /// <summary>
    /// Runs on every change of the box and discards the task, so several searches can be in flight
    /// and whichever finishes last fills the list.
    /// </summary>
    partial void OnPatientLookupTextChanged(string value) => _ = LookupPatientsAsync(value);

    partial void OnSelectedPatientChanged(PharmacyPatientOptionDto? value)
    {
        // Clearing the selection leaves the copied fields as they are, so resetting it after a
        // save does not refill them.
        if (value is null) return;
        // Fill the (still editable) fields from the register entry.
        PatientName = value.Name;
        PatientCnic = value.NationalId ?? string.Empty;
        PatientPhone = value.Phone ?? string.Empty;
        // Allergies are shown only through StatusMessage, replacing whatever message was there.
        if (!string.IsNullOrWhiteSpace(value.Allergies))
            StatusMessage = "Allergies: " + value.Allergies;
    }

    partial void OnDoctorLookupTextChanged(string value) => _ = LookupDoctorsAsync(value);

    partial void OnSelectedDoctorChanged(PharmacyDoctorOptionDto? value)
    {
        if (value is null) return;
        DoctorName = value.Name;
        DoctorLicenseNumber = value.RegistrationNo ?? string.Empty;
    }

    private async Task LookupPatientsAsync(string text)
    {
        // Fewer than two trimmed characters skips the search and leaves the previous matches in
        // place. For example, "a " trims to one character and returns, while "al" searches.
        if (_pharmacyApi is null || (text ?? "").Trim().Length < 2) return;
        try
        {
            var rows = await _pharmacyApi.SearchPatientsAsync(text);
            // The list is cleared only after a successful reply, so a failed search keeps the old
            // matches.
            PatientMatches.Clear();
            foreach (var p in rows) PatientMatches.Add(p);
        }
        catch { /* lookup is best-effort — typing the name by hand still works */ }
    }

    private async Task LookupDoctorsAsync(string text)
    {
        if (_pharmacyApi is null || (text ?? "").Trim().Length < 2) return;
        try
        {
            var rows = await _pharmacyApi.SearchDoctorsAsync(text);
            DoctorMatches.Clear();
            foreach (var d in rows) DoctorMatches.Add(d);
        }
        catch { }
    }

    // ------------------------------------------------------- adding medicines to the new one --

    partial void OnProductSearchTextChanged(string value) => _ = SearchProductsAsync(value);

    private async Task SearchProductsAsync(string search)
    {
        // Blank text empties the results without calling the product API.
        if (string.IsNullOrWhiteSpace(search))
        {
            ProductSearchResults.Clear();
            return;
        }

        var results = await _productApi.SearchAsync(search, maxResults: 200);
        ProductSearchResults.Clear();
        // At most the first 20 returned products are shown.
        foreach (var p in results.Take(20)) ProductSearchResults.Add(p);
    }

    [RelayCommand]
    private void AddLine(ProductListItemDto product)
    {
        // Each new line starts at quantity 1. Adding the same product twice gives two separate
        // lines.
        NewLines.Add(new PrescriptionLineEntryViewModel { Product = product, QuantityPrescribed = 1m });
        // Clearing the text re-enters SearchProductsAsync with a blank value, which also empties
        // the results.
        ProductSearchText = string.Empty;
        ProductSearchResults.Clear();
    }

    [RelayCommand]
    private void RemoveLine(PrescriptionLineEntryViewModel line) => NewLines.Remove(line);

    // ------------------------------------------------------------------------------- commands --

    [RelayCommand]
    private async Task SavePrescriptionAsync()
    {
        // Permission is checked before any validation and before IsBusy is set.
        if (!_permissions.CanAdd(PermissionModule.Prescription))
        {
            StatusMessage = "You don't have permission to record prescriptions.";
            return;
        }

        if (string.IsNullOrWhiteSpace(PatientName) || string.IsNullOrWhiteSpace(DoctorName))
        {
            StatusMessage = "Patient name and doctor name are both required.";
            return;
        }
        if (NewLines.Count == 0)
        {
            StatusMessage = "Add at least one medicine to the prescription.";
            return;
        }

        IsBusy = true;
        try
        {
            // Optional text fields that are blank become null, and the others are trimmed.
            // Negative refill counts are sent as 0, and an interval is sent only when refills are
            // above zero; for example, refills 2 with interval 30 sends both values, while refills
            // 0 drops the interval.
            var input = new CreatePrescriptionDto(
                PrescriptionDate,
                PatientName.Trim(),
                string.IsNullOrWhiteSpace(PatientCnic) ? null : PatientCnic.Trim(),
                string.IsNullOrWhiteSpace(PatientPhone) ? null : PatientPhone.Trim(),
                DoctorName.Trim(),
                string.IsNullOrWhiteSpace(DoctorLicenseNumber) ? null : DoctorLicenseNumber.Trim(),
                null,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                NewLines.Select(l => new PrescriptionLineInputDto(l.Product!.Id, l.Dosage, l.QuantityPrescribed)).ToList(),
                SelectedPatient?.Id,
                SelectedDoctor?.Id,
                RefillsAllowed: Math.Max(0, RefillsAllowed),
                RefillIntervalDays: RefillsAllowed > 0 ? RefillIntervalDays : null);

            // Refilling is only meaningful with an interval — refuse the combination that would
            // otherwise let a repeat be issued on demand.
            if (RefillsAllowed > 0 && (RefillIntervalDays is null or <= 0))
            {
                // Returning here still runs the finally block, which clears IsBusy. The form is
                // left intact so the user can enter the interval.
                StatusMessage = "Enter how many days apart the refills are.";
                return;
            }

            await _prescriptionApi.CreateAsync(input);
            StatusMessage = "Prescription saved.";

            // The form is reset only after CreateAsync succeeds. Emptying the lookup texts
            // triggers lookups that return at once because the text is too short, so the old match
            // lists stay.
            PatientName = PatientCnic = PatientPhone = DoctorName = DoctorLicenseNumber = Notes = string.Empty;
            NewLines.Clear();
            SelectedPatient = null;
            SelectedDoctor = null;
            PatientLookupText = DoctorLookupText = string.Empty;
            RefillsAllowed = 0;
            RefillIntervalDays = null;

            // Reloads with the current filters, so the new prescription appears only if its date
            // falls inside the search window.
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            // The form keeps its input, so the user can retry.
            StatusMessage = "Could not save: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        // A blank patient filter is sent as null. The dates are passed exactly as the user set
        // them.
        var rows = await _prescriptionApi.SearchAsync(
            string.IsNullOrWhiteSpace(PatientSearchText) ? null : PatientSearchText,
            SearchFromDate,
            SearchToDate);
        // The history is replaced as a whole with the server's rows.
        History.Clear();
        foreach (var r in rows) History.Add(r);
    }
}
