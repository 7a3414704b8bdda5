/*
 * Backs the doctor register screen: it loads doctors from the clinic API, copies the selected one
 * into editable fields and saves those fields back as an upsert. EditingId ties these steps
 * together. Zero means a new doctor, and any other value is the record being edited; it also
 * decides which permission CanSave checks. After a save, the returned id becomes EditingId, and a
 * reload reselects that doctor from the fresh list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>Doctor register — CRUD (add, edit, activate/deactivate) over a list with an
/// inactive toggle. No hard delete: a doctor may be referenced by historical visits.</summary>
public partial class ClinicDoctorsViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private ClinicDoctorDto? selectedDoctor;

    [ObservableProperty] private int editingId;
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string? speciality;
    [ObservableProperty] private string? registrationNo;
    [ObservableProperty] private string? phone;
    [ObservableProperty] private decimal consultationFee;
    [ObservableProperty] private decimal sharePct;
    [ObservableProperty] private bool isActive = true;

    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<ClinicDoctorDto> Doctors { get; } = new();

    public ClinicDoctorsViewModel(IClinicApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The load runs without being awaited; LoadAsync catches its own errors and reports them
        // through StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>Gates the Save button: add rights for a new doctor, edit rights when
    /// updating an existing one.</summary>
    public bool CanSave => EditingId == 0
        ? _permissions.CanAdd(PermissionModule.ClinicDoctors)
        : _permissions.CanEdit(PermissionModule.ClinicDoctors);

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The id is captured so that, after the list is rebuilt, the same doctor can be
            // reselected and its updated values copied back into the editor.
            var keep = EditingId;
            var list = await _api.GetDoctorsAsync(ShowInactive);
            Doctors.Clear();
            foreach (var d in list) Doctors.Add(d);
            if (keep != 0) // keep the empty state when a fresh doctor was being set up
                SelectedDoctor = Doctors.FirstOrDefault(d => d.Id == keep);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    partial void OnSelectedDoctorChanged(ClinicDoctorDto? value)
    {
        // A null selection, from New or a cleared list, leaves the editor fields untouched.
        if (value == null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        Speciality = value.Speciality;
        RegistrationNo = value.RegistrationNo;
        Phone = value.Phone;
        ConsultationFee = value.ConsultationFee;
        SharePct = value.SharePct;
        IsActive = value.IsActive;
    }

    /// <summary>
    /// CanSave is computed, so the view only re-reads it when this notification is raised.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));

    [RelayCommand]
    private void New()
    {
        // Because a null selection copies nothing, every field is reset explicitly below.
        SelectedDoctor = null;
        EditingId = 0;
        Code = Name = string.Empty;
        Speciality = RegistrationNo = Phone = null;
        ConsultationFee = SharePct = 0;
        IsActive = true;
        StatusMessage = null;
    }

    /// <summary>
    /// Toggling the inactive filter refetches the list with the new flag.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Permission is checked here as well, so the command cannot save without rights even if
        // invoked directly.
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to save doctors.";
            return;
        }
        IsBusy = true;
        try
        {
            var id = await _api.SaveDoctorAsync(
                new UpsertClinicDoctorDto(EditingId, Code, Name, Speciality, RegistrationNo,
                    Phone, ConsultationFee, SharePct, IsActive));
            StatusMessage = "Doctor saved.";
            // For a new doctor, EditingId moves from 0 to the server id, so CanSave switches to
            // edit rights.
            EditingId = id;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
