/*
 * Loads the owner phone setting, backup status and year-end checklist, then sends pump controller
 * or tank gauge file text to the pump routine API for import. Picked files are read whole into
 * ControllerText or GaugeText, which the import commands send as they stand. Each import reply is
 * shown as translated problem lines plus a summary count. Every command reports its outcome and
 * any caught exception through StatusMessage. Both imports need Add rights on the CashDrops
 * module, and saving the phone needs Approve rights on it.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Back-office cockpit for the pump routine: import the pump controller's
/// reading file (sales), import a tank gauge file (stock), send owner approval codes,
/// set the owner's phone number, and check backups and the year-end checklist.
/// </summary>
public partial class PumpAutomationViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IShiftApiClient _shifts;
    private readonly ISystemSettingsApiClient _settings;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public PumpAutomationViewModel(IPumpRoutineApiClient routine, IShiftApiClient shifts,
        ISystemSettingsApiClient settings, UserSessionService session,
        PermissionContext permissions, LocalizationService loc)
    {
        _routine = routine;
        _shifts = shifts;
        _settings = settings;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // The load is started but not awaited, so the constructor returns before the data arrives;
        // LoadAsync catches its own errors into StatusMessage.
        LoadCommand.ExecuteAsync(null);
    }

    public ObservableCollection<string> Problems { get; } = new();
    public ObservableCollection<YearEndItemDto> YearEnd { get; } = new();

    [ObservableProperty] private string controllerText = string.Empty;
    [ObservableProperty] private string gaugeText = string.Empty;
    [ObservableProperty] private string ownerPhone = string.Empty;
    [ObservableProperty] private string codeAction = string.Empty;
    [ObservableProperty] private BackupStatusDto? backup;
    /// <summary>
    /// LoadAsync passes this year to the checklist request.
    /// </summary>
    [ObservableProperty] private int year = DateTime.Today.Year;
    [ObservableProperty] private string? statusMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // A missing setting becomes an empty string, so the phone box never binds to null.
            OwnerPhone = await _settings.GetValueAsync("FuelStation.OwnerPhone") ?? string.Empty;
            Backup = await _routine.GetBackupStatusAsync();
            // Clearing first stops repeated loads from stacking duplicates; if the checklist call
            // then throws, the list stays empty.
            YearEnd.Clear();
            foreach (var item in await _routine.GetYearEndChecklistAsync(Year))
                YearEnd.Add(item);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private static string? PickFile()
    {
        var dialog = new OpenFileDialog { Filter = "CSV / text|*.csv;*.txt|All files|*.*" };
        // A cancelled dialog gives null, while file read errors go up to the calling command's
        // catch.
        return dialog.ShowDialog() == true ? File.ReadAllText(dialog.FileName) : null;
    }

    [RelayCommand]
    private void OpenControllerFile()
    {
        try
        {
            var text = PickFile();
            // Cancelling the dialog leaves any text already in the box untouched.
            if (text is not null) ControllerText = text;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenGaugeFile()
    {
        try
        {
            var text = PickFile();
            if (text is not null) GaugeText = text;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private void Show(PumpImportResultDto result)
    {
        // Each import replaces the previous problem list rather than adding to it.
        Problems.Clear();
        foreach (var problem in result.Problems) Problems.Add(MessageTranslator.Translate(problem));
        // The format gets the applied count first and the problem count second, e.g. 12 applied
        // rows with 2 problems fill the placeholders with 12 and 2.
        StatusMessage = string.Format(_loc["Automation.Imported"], result.Applied, result.Problems.Count);
    }

    [RelayCommand]
    private async Task ImportControllerAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.CashDrops))
        { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        try
        {
            // Controller readings are booked against the open shift of this terminal; without one,
            // no import request is sent.
            var shiftId = await _shifts.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (shiftId is null)
            { StatusMessage = _loc["CashDrops.NoShift"]; return; }
            Show(await _routine.ImportControllerReadingsAsync(shiftId.Value, ControllerText));
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ImportGaugeAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.CashDrops))
        { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        try
        {
            // A session without a user id sends 0.
            Show(await _routine.ImportTankGaugeAsync(GaugeText, _session.UserId ?? 0));
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveOwnerPhoneAsync()
    {
        if (!_permissions.CanApprove(PermissionModule.CashDrops))
        { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        try
        {
            // Only the stored value is trimmed; the bound OwnerPhone text keeps any spaces the
            // user typed.
            await _settings.SetValueAsync("FuelStation.OwnerPhone", OwnerPhone.Trim());
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        try
        {
            var sent = await _routine.SendOwnerCodeAsync(
                string.IsNullOrWhiteSpace(CodeAction) ? _loc["Automation.GeneralApproval"] : CodeAction.Trim());
            // A false reply gives a not-sent message, while a thrown error shows its own message
            // instead.
            StatusMessage = sent ? _loc["Automation.CodeSent"] : _loc["Automation.CodeNotSent"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
