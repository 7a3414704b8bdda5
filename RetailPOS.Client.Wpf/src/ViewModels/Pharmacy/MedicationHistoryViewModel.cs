/*
 * Builds a patient's medication profile. Typing at least two non-space characters searches
 * patients into PatientMatches. Choosing a match refreshes Allergies and loads that patient's
 * dispensing rows for the date range. If no patient is selected, LoadAsync sends the typed text as
 * a name instead of an id. Searches and loads started by property changes are not awaited, so
 * their errors only appear in StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>Every medicine a patient was dispensed - the patient's medication profile.</summary>
public sealed partial class MedicationHistoryViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;

    public MedicationHistoryViewModel(IPharmacyApiClient api)
    {
        _api = api;
    }

    public ObservableCollection<PharmacyPatientOptionDto> PatientMatches { get; } = new();
    public ObservableCollection<MedicationHistoryRowDto> Rows { get; } = new();

    [ObservableProperty] private string patientSearchText = string.Empty;
    [ObservableProperty] private PharmacyPatientOptionDto? selectedPatient;
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddYears(-1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string? statusMessage;

    /// <summary>The selected patient's allergies, shown prominently - they matter at the counter.</summary>
    public string? Allergies => SelectedPatient?.Allergies;

    /// <summary>
    /// Runs on every keystroke, so several searches can be in flight at once.
    /// </summary>
    partial void OnPatientSearchTextChanged(string value) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        // Text such as "a " trims to one character, so no search runs and the previous matches
        // stay listed.
        if ((PatientSearchText ?? string.Empty).Trim().Length < 2) return;
        try
        {
            var text = PatientSearchText;
            var results = await _api.SearchPatientsAsync(text);
            // Drops a stale response. If "jo" returns after the box already reads "joh", the later
            // search fills the list instead.
            if (text != PatientSearchText) return;
            PatientMatches.Clear();
            foreach (var p in results)
                PatientMatches.Add(p);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    partial void OnSelectedPatientChanged(PharmacyPatientOptionDto? value)
    {
        // Allergies is computed from SelectedPatient, so bindings are told about the change here.
        OnPropertyChanged(nameof(Allergies));
        // Also runs when the selection is cleared to null; the load then searches by the typed
        // name.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            Rows.Clear();

            // A specific patient: look up by id. No patient: search by the typed name.
            var name = SelectedPatient is null ? PatientSearchText : null;

            foreach (var r in await _api.GetMedicationHistoryAsync(SelectedPatient?.Id, name, FromDate, ToDate))
                Rows.Add(r);

            // A null message clears any earlier error once rows are found.
            StatusMessage = Rows.Count == 0 ? "Nothing dispensed to this patient in the period." : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
