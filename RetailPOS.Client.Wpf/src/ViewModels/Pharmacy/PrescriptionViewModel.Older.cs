/*
 * Runs the pharmacy prescription screen: it collects patient and doctor details and medicine lines
 * picked from a product search, saves them as one prescription through the prescription API, and
 * lists past prescriptions. Typing in the product search box starts a product lookup, and AddLine
 * moves a chosen product into NewLines. Saving checks permission and required input, posts the
 * form, clears it, and reloads History with the current filters. History is loaded once at
 * construction and again on each load command or successful save.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

public partial class PrescriptionViewModel : ObservableObject
{
    private readonly IPrescriptionApiClient _prescriptionApi;
    private readonly IProductApiClient _productApi;
    private readonly PermissionContext _permissions;

    // New-prescription form.
    [ObservableProperty] private DateTime prescriptionDate;
    [ObservableProperty] private string patientName = string.Empty;
    [ObservableProperty] private string patientCnic = string.Empty;
    [ObservableProperty] private string patientPhone = string.Empty;
    [ObservableProperty] private string doctorName = string.Empty;
    [ObservableProperty] private string doctorLicenseNumber = string.Empty;
    [ObservableProperty] private string notes = string.Empty;

    public ObservableCollection<PrescriptionLineEntryViewModel> NewLines { get; } = new();

    // Product search for adding lines.
    [ObservableProperty]
    private string productSearchText = string.Empty;
    public ObservableCollection<ProductListItemDto> ProductSearchResults { get; } = new();

    // History / search.
    [ObservableProperty] private DateTime searchFromDate;
    [ObservableProperty] private DateTime searchToDate;
    [ObservableProperty] private string patientSearchText = string.Empty;
    [ObservableProperty] private PrescriptionResultDto? selectedPrescription;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public PrescriptionViewModel(
        IPrescriptionApiClient prescriptionApi,
        IProductApiClient productApi,
        PermissionContext permissions)
    {
        _prescriptionApi = prescriptionApi;
        _productApi = productApi;
        _permissions = permissions;

        PrescriptionDate = DateTime.Today;
        // History defaults to the last month up to today, e.g. a window that starts one month
        // before today.
        SearchFromDate = DateTime.Today.AddMonths(-1);
        SearchToDate = DateTime.Today;

        // Started without awaiting, so the constructor returns before History is filled.
        _ = LoadHistoryAsync();
    }

    partial void OnProductSearchTextChanged(string value)
    {
        // Each change to the search text starts a lookup without awaiting it.
        _ = SearchProductsAsync(value);
    }

    private async Task SearchProductsAsync(string search)
    {
        // Blank or whitespace-only text clears the results without calling the API.
        if (string.IsNullOrWhiteSpace(search))
        {
            ProductSearchResults.Clear();
            return;
        }

        // Up to 200 matches are requested but only the first 20 are shown; for example, 150
        // matches show 20.
        var results = await _productApi.SearchAsync(search, null, null, limit: 200);
        ProductSearchResults.Clear();
        foreach (var p in results.Take(20)) ProductSearchResults.Add(p);
    }

    [RelayCommand]
    private void AddLine(ProductListItemDto product)
    {
        // Each added product starts with a quantity of 1, and adding the same product twice gives
        // two separate lines.
        NewLines.Add(new PrescriptionLineEntryViewModel { Product = product, QuantityPrescribed = 1 });
        // Clearing the text also runs OnProductSearchTextChanged with an empty value, which
        // empties the results on its own.
        ProductSearchText = string.Empty;
        ProductSearchResults.Clear();
    }

    [RelayCommand]
    private void RemoveLine(PrescriptionLineEntryViewModel line) => NewLines.Remove(line);

    [RelayCommand]
    private async Task SavePrescriptionAsync()
    {
        // Checks run in this order, and the first one that fails sets the message and returns
        // before IsBusy is set.
        if (!_permissions.CanAdd(PermissionModule.Prescriptions))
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
            // Optional fields that are blank become null and the others are trimmed; the seventh
            // argument is always null.
            var dto = new CreatePrescriptionDto(
                PrescriptionDate,
                PatientName.Trim(),
                string.IsNullOrWhiteSpace(PatientCnic) ? null : PatientCnic.Trim(),
                string.IsNullOrWhiteSpace(PatientPhone) ? null : PatientPhone.Trim(),
                DoctorName.Trim(),
                string.IsNullOrWhiteSpace(DoctorLicenseNumber) ? null : DoctorLicenseNumber.Trim(),
                null,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                NewLines.Select(l => new PrescriptionLineInputDto(l.Product.Id, l.Dosage, l.QuantityPrescribed)).ToList());

            // If this call throws, the form is left as entered and the exception text is shown.
            await _prescriptionApi.CreateAsync(dto);
            StatusMessage = "Prescription saved.";

            // Reset the new-prescription form.
            PatientName = string.Empty;
            PatientCnic = string.Empty;
            PatientPhone = string.Empty;
            DoctorName = string.Empty;
            DoctorLicenseNumber = string.Empty;
            Notes = string.Empty;
            NewLines.Clear();

            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the busy flag is never left set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        // A blank patient filter is sent as null, and the date range is passed as set.
        var results = await _prescriptionApi.SearchAsync(
            string.IsNullOrWhiteSpace(PatientSearchText) ? null : PatientSearchText,
            SearchFromDate,
            SearchToDate);

        // The list is cleared and refilled, so it holds only the latest search.
        History.Clear();
        foreach (var r in results) History.Add(r);
    }

    public ObservableCollection<PrescriptionResultDto> History { get; } = new();
}
