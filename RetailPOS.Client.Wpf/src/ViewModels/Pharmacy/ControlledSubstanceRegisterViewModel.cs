/*
 * Drives the controlled substance register screen through an injected API client. The constructor
 * sets a one-month date range and starts loading without awaiting, which fetches the active duty
 * shift before the dispense log and duty history. The duty and annotation commands check
 * PharmacyDispense edit permission, set IsBusy inside try/finally, call the API and then reload
 * both collections through LoadAsync. Selecting a log entry copies its patient and doctor fields
 * into editable properties, which SaveAnnotationAsync sends back. PrintRegisterAsync fetches PDF
 * bytes for the same range and writes them wherever the user chooses.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// The Controlled Substance Register view — pharmacist duty shifts, the dispense log, its annotation,
/// and the downloadable register PDF.
/// </summary>
public partial class ControlledSubstanceRegisterViewModel : ObservableObject
{
    private readonly IControlledSubstanceApiClient _api;
    private readonly PermissionContext _permissions;

    public ControlledSubstanceRegisterViewModel(IControlledSubstanceApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The range runs from one month before today up to today, so on 15 March it covers 15
        // February to 15 March. Both LoadAsync and the PDF export use this range.
        FromDate = DateTime.Today.AddMonths(-1);
        ToDate = DateTime.Today;
        // The task is discarded so the constructor returns at once, and the initial load finishes
        // later.
        _ = InitializeAsync();
    }

    public ObservableCollection<ControlledSubstanceDispenseLogDto> DispenseLog { get; } = [];
    public ObservableCollection<PharmacistDutyShiftDto> DutyHistory { get; } = [];

    /// <summary>The pharmacist currently on duty, or null.</summary>
    [ObservableProperty] public partial PharmacistDutyShiftDto? ActiveDuty { get; set; }
    [ObservableProperty] public partial string NewPharmacistName { get; set; } = string.Empty;
    [ObservableProperty] public partial string NewLicenseNumber { get; set; } = string.Empty;

    [ObservableProperty] public partial ControlledSubstanceDispenseLogDto? SelectedLog { get; set; }
    [ObservableProperty] public partial string AnnotatePatientName { get; set; } = string.Empty;
    [ObservableProperty] public partial string AnnotatePatientCnic { get; set; } = string.Empty;
    [ObservableProperty] public partial string AnnotateDoctorName { get; set; } = string.Empty;
    [ObservableProperty] public partial string AnnotateDoctorLicense { get; set; } = string.Empty;

    [ObservableProperty] public partial DateTime FromDate { get; set; }
    [ObservableProperty] public partial DateTime ToDate { get; set; }
    [ObservableProperty] public partial string? StatusMessage { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>
    /// This generated hook runs whenever SelectedLog changes, so editing starts from the entry's
    /// current values. Clearing the selection empties all four annotation fields.
    /// </summary>
    partial void OnSelectedLogChanged(ControlledSubstanceDispenseLogDto? value)
    {
        AnnotatePatientName = value?.PatientName ?? string.Empty;
        AnnotatePatientCnic = value?.PatientCnic ?? string.Empty;
        AnnotateDoctorName = value?.DoctorName ?? string.Empty;
        AnnotateDoctorLicense = value?.DoctorLicenseNumber ?? string.Empty;
    }

    /// <summary>Loads the active duty, then the register.</summary>
    private async Task InitializeAsync()
    {
        ActiveDuty = await _api.GetActiveDutyAsync();
        await LoadAsync();
    }

    /// <summary>Loads the dispense log and the duty history.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Each collection is cleared only after its fetch returns, so a failed call leaves the old
        // rows in place. The collections are refilled in place because they are get-only and bound
        // to the view.
        var log = await _api.SearchDispenseLogAsync(FromDate, ToDate);
        DispenseLog.Clear();
        foreach (var l in log) DispenseLog.Add(l);

        var history = await _api.GetDutyHistoryAsync(FromDate, ToDate);
        DutyHistory.Clear();
        foreach (var d in history) DutyHistory.Add(d);
    }

    /// <summary>Starts a new duty shift.</summary>
    [RelayCommand]
    private async Task StartDutyAsync()
    {
        // The permission check runs before input validation, so an unauthorised user sees the
        // permission message whatever they typed.
        if (!_permissions.CanEdit(PermissionModule.PharmacyDispense)) { StatusMessage = "You don't have permission to open a pharmacist's duty shift."; return; }
        if (string.IsNullOrWhiteSpace(NewPharmacistName) || string.IsNullOrWhiteSpace(NewLicenseNumber))
        { StatusMessage = "Enter both the pharmacist's name and license number."; return; }

        IsBusy = true;
        try
        {
            await _api.StartDutyAsync(new StartPharmacistDutyDto(NewPharmacistName.Trim(), NewLicenseNumber.Trim()));
            // The active duty is re-read from the server rather than built locally. If nothing
            // comes back, the status message has an empty name.
            ActiveDuty = await _api.GetActiveDutyAsync();
            NewPharmacistName = string.Empty;
            NewLicenseNumber = string.Empty;
            StatusMessage = $"{ActiveDuty?.PharmacistName} is now on duty.";
            await LoadAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task EndDutyAsync()
    {
        if (ActiveDuty is null) return;
        if (!_permissions.CanEdit(PermissionModule.PharmacyDispense)) { StatusMessage = "You don't have permission to close a pharmacist's duty shift."; return; }
        IsBusy = true;
        try
        {
            // The name is captured before ActiveDuty is cleared so the status message can still
            // show it.
            var ended = ActiveDuty.PharmacistName;
            await _api.EndDutyAsync(ActiveDuty.Id);
            StatusMessage = $"{ended}'s duty ended.";
            ActiveDuty = null;
            await LoadAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAnnotationAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.PharmacyDispense)) { StatusMessage = "You don't have permission to edit the controlled substance register."; return; }
        if (SelectedLog is null) { StatusMessage = "Select a dispense log entry first."; return; }
        IsBusy = true;
        try
        {
            // Blank or whitespace-only fields are sent as null rather than as empty strings, and
            // the rest are trimmed.
            await _api.AnnotateDispenseLogAsync(SelectedLog.Id, new AnnotateDispenseLogDto(
                PatientName: string.IsNullOrWhiteSpace(AnnotatePatientName) ? null : AnnotatePatientName.Trim(),
                PatientCnic: string.IsNullOrWhiteSpace(AnnotatePatientCnic) ? null : AnnotatePatientCnic.Trim(),
                DoctorName: string.IsNullOrWhiteSpace(AnnotateDoctorName) ? null : AnnotateDoctorName.Trim(),
                DoctorLicenseNumber: string.IsNullOrWhiteSpace(AnnotateDoctorLicense) ? null : AnnotateDoctorLicense.Trim()));
            StatusMessage = $"Saved.";
            await LoadAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PrintRegisterAsync()
    {
        IsBusy = true;
        try
        {
            var bytes = await _api.GenerateRegisterPdfAsync(FromDate, ToDate);

            var dialog = new SaveFileDialog
            {
                Filter = "PDF Document (*.pdf)|*.pdf",
                FileName = $"Controlled Substance Register {FromDate:yyyy-MM-dd} to {ToDate:yyyy-MM-dd}.pdf"
            };
            // Cancelling the dialog returns without changing StatusMessage, although the PDF has
            // already been generated. The finally block still clears IsBusy.
            if (dialog.ShowDialog() != true) return;

            File.WriteAllBytes(dialog.FileName, bytes);
            StatusMessage = $"Saved to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            // Only this command catches exceptions, so a failed download or file write is shown as
            // a status message instead of propagating.
            StatusMessage = $"Could not generate register: {ex.Message}";
        }
        finally { IsBusy = false; }
    }
}
