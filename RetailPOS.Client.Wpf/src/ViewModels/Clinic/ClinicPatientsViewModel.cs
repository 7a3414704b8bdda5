using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// Clinic patient registry — create, search and edit patients with their MRN. Also resolves each
/// patient's optional family head by MRN at save time, and shows the panels available to link.
/// Saving is gated by the Clinic add/edit permissions.
/// </summary>
public partial class ClinicPatientsViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly Services.PermissionContext _permissions;

    // The stored family head's id when its MRN could not be loaded into the form.
    private int? _unloadedFamilyHeadId;

    // The live search box; the patient list refreshes as the typed text changes.
    [ObservableProperty] private string searchText = string.Empty;

    [ObservableProperty] private ClinicPatientDto? selectedPatient;

    public ObservableCollection<ClinicPatientDto> Patients { get; } = new();

    // Panel/customer options for the Panel field — loaded once alongside the registry.
    public ObservableCollection<ClinicOptionDto> Panels { get; } = new();

    // Editable form fields mirroring the selected patient.
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string mrn = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private DateTime? dateOfBirth;
    [ObservableProperty] private int? ageYears;
    [ObservableProperty] private string gender = "Unspecified";
    [ObservableProperty] private string? phone;
    [ObservableProperty] private string? nationalId;
    [ObservableProperty] private string? address;
    [ObservableProperty] private string? allergies;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private ClinicOptionDto? panel;
    [ObservableProperty] private string? panelMemberNo;
    [ObservableProperty] private string? familyHeadMrn;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public IReadOnlyList<string> Genders { get; } = new[] { "Unspecified", "Male", "Female" };

    public ClinicPatientsViewModel(IClinicApiClient api, Services.PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The task is discarded here, and LoadAsync reports its own errors through StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>New patients need Clinic·Add; editing an existing one needs Clinic·Edit.</summary>
    public bool CanSave =>
        EditingId == 0 ? _permissions.CanAdd(PermissionModule.Clinic) : _permissions.CanEdit(PermissionModule.Clinic);

    /// <summary>
    /// Loads the panel options and the patient list. Errors are shown in the status message.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var panels = await _api.GetPanelsAsync();
            Panels.Clear();
            foreach (var p in panels) Panels.Add(p);

            await SearchAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            // Captured before the await and the list clear, so the re-select targets the patient
            // being edited when the search started.
            var keep = EditingId;
            var results = await _api.SearchPatientsAsync(SearchText, limit: 200);
            Patients.Clear();
            foreach (var p in results) Patients.Add(p);

            // A search refresh re-selects the patient being edited when it is still in the list.
            if (keep != 0 && SelectedPatient?.Id != keep)
                SelectedPatient = Patients.FirstOrDefault(p => p.Id == keep);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
    }

    [RelayCommand]
    private void New()
    {
        // A null selection returns early in OnSelectedPatientChanged, so the fields below are
        // reset here.
        SelectedPatient = null;
        EditingId = 0;
        Mrn = Name = string.Empty;
        DateOfBirth = null;
        AgeYears = null;
        Gender = "Unspecified";
        Phone = NationalId = Address = Allergies = Notes = null;
        Panel = null;
        PanelMemberNo = null;
        FamilyHeadMrn = null;
        _unloadedFamilyHeadId = null;
        IsActive = true;
        StatusMessage = null;
    }

    /// <summary>
    /// Saves the new or edited patient. A blank <see cref="FamilyHeadMrn"/> sends a null family head,
    /// or keeps the stored head when its MRN could not be loaded into the form.
    /// A non-blank one resolves to a patient via a search on the MRN and an exact match among the
    /// results; a typed MRN that matches nobody fails the save visibly rather than silently dropping
    /// the link, so the registrar can correct it.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to save patients.";
            return;
        }
        IsBusy = true;
        try
        {
            int? familyHeadId = _unloadedFamilyHeadId;
            if (!string.IsNullOrWhiteSpace(FamilyHeadMrn))
            {
                var wanted = FamilyHeadMrn.Trim();
                // Only the first five search hits are checked, and only an exact, case-insensitive
                // MRN match counts, because the search can also return partial matches.
                var match = (await _api.SearchPatientsAsync(wanted, limit: 5))
                    .FirstOrDefault(p => p.Mrn.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                // Throwing skips the save call, and the catch below shows this as "Save failed:
                // ..." so the registrar can correct the MRN.
                if (match is null) throw new InvalidOperationException($"No patient has the family head's MRN {wanted}.");
                familyHeadId = match.Id;
            }

            var id = await _api.SavePatientAsync(new UpsertClinicPatientDto(
                EditingId, Name, DateOfBirth, AgeYears, Gender, Phone, NationalId, Address,
                Allergies, Notes, Panel?.Id, PanelMemberNo, familyHeadId, IsActive));
            StatusMessage = "Patient saved.";
            // Setting the new id before the refresh lets SearchAsync re-select the saved patient
            // and switches CanSave to the Edit permission.
            EditingId = id;
            await SearchAsync();
            // Selecting from the refreshed list repopulates the form from the stored record. The
            // result is null when the saved patient falls outside the current search, and a null
            // selection leaves the form unchanged.
            SelectedPatient = Patients.FirstOrDefault(p => p.Id == id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every keystroke starts a search, and SearchAsync catches its own failures.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    /// <summary>
    /// Populates the form from the selected row. The family-head MRN is looked up in the background
    /// from the head's patient id.
    /// </summary>
    partial void OnSelectedPatientChanged(ClinicPatientDto? value)
    {
        if (value is null) return;
        EditingId = value.Id;
        Mrn = value.Mrn;
        Name = value.Name;
        DateOfBirth = value.DateOfBirth;
        // Age is kept only when there is no date of birth, so the form carries one or the other.
        AgeYears = value.DateOfBirth is null ? value.CurrentAgeYears : null;
        Gender = value.Gender;
        Phone = value.Phone;
        NationalId = value.NationalId;
        Address = value.Address;
        Allergies = value.Allergies;
        Notes = value.Notes;
        // This is null when no loaded panel option has that id.
        Panel = Panels.FirstOrDefault(p => p.Id == value.PanelCustomerId);
        PanelMemberNo = value.PanelMemberNo;
        IsActive = value.IsActive;
        // Cleared first so the previous patient's head MRN never lingers. It stays blank when
        // there is no head or the lookup fails.
        FamilyHeadMrn = null;
        _unloadedFamilyHeadId = null;
        if (value.FamilyHeadPatientId is { } headId) _ = LoadFamilyHeadAsync(headId);
    }

    /// <summary>
    /// Resolves a patient's family-head MRN for the edit form. Best-effort — a failure leaves the
    /// field blank, notes it in the status message and keeps the stored head for the save.
    /// </summary>
    private async Task LoadFamilyHeadAsync(int id)
    {
        var forPatient = EditingId;
        try
        {
            var head = await _api.GetPatientAsync(id);
            if (EditingId != forPatient) return;
            FamilyHeadMrn = head?.Mrn;
        }
        catch
        {
            // leave blank
            if (EditingId != forPatient) return;
            _unloadedFamilyHeadId = id;
            StatusMessage = "Could not load the family head; the stored link is kept unless you enter one.";
        }
    }

    /// <summary>
    /// CanSave is computed from EditingId, so bindings must be told when it changes.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));
}
