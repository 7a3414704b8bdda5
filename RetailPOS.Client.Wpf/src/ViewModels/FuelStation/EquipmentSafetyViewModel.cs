/*
 * Feeds an equipment safety screen with due items, the daily safety checklist, generator hours,
 * nozzle downtime, asset depreciation and CCTV checks. LoadAsync fills the six collections one
 * after another inside one try, so the first failing call leaves the later collections unfilled
 * and only its message is shown. The safety checklist also reloads on its own whenever SafetyDate
 * changes. Saving the checklist and posting depreciation are separate commands, and posting
 * requires approval rights and a confirmation first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Equipment safety & maintenance desk: the due-items watchlist, the daily safety
/// checklist, generator hours per month, nozzle downtime, CCTV checks and the
/// monthly depreciation posting for approved assets.
/// </summary>
public partial class EquipmentSafetyViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Injected so the confirmation step can be replaced; when none is passed, ConfirmPrompt.Ask is
    /// used.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public EquipmentSafetyViewModel(IPumpRoutineApiClient routine, UserSessionService session, PermissionContext permissions,
        LocalizationService loc, Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The empty entry means no status chosen yet; it is saved as an empty string.
    /// </summary>
    public IReadOnlyList<string> SafetyStatuses { get; } = ["", "OK", "Not OK"];
    public ObservableCollection<DueItemDto> Due { get; } = new();
    public ObservableCollection<SafetyRow> Safety { get; } = new();
    public ObservableCollection<GeneratorMonthDto> Generator { get; } = new();
    public ObservableCollection<NozzleDowntimeDto> Downtime { get; } = new();
    public ObservableCollection<AssetDepreciationDto> Assets { get; } = new();
    public ObservableCollection<CctvCheckDto> Cctv { get; } = new();

    [ObservableProperty] private int dueDays = 30;
    [ObservableProperty] private DateTime safetyDate = DateTime.Today;
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    /// <summary>
    /// Defaults to the previous month, the usual month to post.
    /// </summary>
    [ObservableProperty] private DateTime depreciationMonth = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private string? statusMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            Due.Clear();
            // DueDays sets how many days ahead the watchlist looks, 30 by default.
            foreach (var d in await _routine.GetDueItemsAsync(DueDays))
                Due.Add(d);

            await LoadSafetyAsync();

            Generator.Clear();
            // Uses the current year, not FromDate or ToDate.
            foreach (var g in await _routine.GetGeneratorSummaryAsync(DateTime.Today.Year))
                Generator.Add(g);

            Downtime.Clear();
            foreach (var dt in await _routine.GetNozzleDowntimeAsync(FromDate, ToDate))
                Downtime.Add(dt);

            Assets.Clear();
            // Asked for as of today, independent of DepreciationMonth.
            foreach (var a in await _routine.GetAssetDepreciationAsync(DateTime.Today))
                Assets.Add(a);

            Cctv.Clear();
            foreach (var c in await _routine.GetCctvChecksAsync(FromDate, ToDate))
                Cctv.Add(c);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// The task is discarded, so changing the date returns before the rows are replaced.
    /// </summary>
    partial void OnSafetyDateChanged(DateTime value) => _ = LoadSafetyAsync();

    private async Task LoadSafetyAsync()
    {
        Safety.Clear();
        foreach (var s in await _routine.GetSafetyChecklistAsync(SafetyDate))
            Safety.Add(new SafetyRow(s));
    }

    [RelayCommand]
    private async Task SaveSafetyAsync()
    {
        try
        {
            await _routine.SaveSafetyChecklistAsync(SafetyDate,
                Safety.Select(s => new SafetyCheckDto(s.Item, s.Status ?? "", s.Notes)).ToList(),
                _session.UserId ?? 0);
            // Counts rows whose status matches the "Not OK" option exactly; any such row replaces
            // the saved message with a warning that includes the count.
            var notOk = Safety.Count(s => s.Status == "Not OK");
            StatusMessage = notOk == 0 ? _loc["CashDrops.Saved"] : string.Format(_loc["Equipment.NotOk"], notOk);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task PostDepreciationAsync()
    {
        // Posting needs approve rights on the stock management module, not just view rights.
        if (!_permissions.CanApprove(PermissionModule.StockManagement))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // The month is shown by full name and four-digit year; declining the prompt ends the
        // command without a status change.
        if (!_confirm(string.Format(_loc["Equipment.ConfirmDepreciation"], DepreciationMonth.ToString("MMMM yyyy"))))
            return;
        try
        {
            var posted = await _routine.PostDepreciationAsync(DepreciationMonth.Year, DepreciationMonth.Month);
            // The server returns the number of postings, and zero means no approved asset needed
            // depreciating for that month.
            StatusMessage = posted == 0 ? _loc["Equipment.NothingToDepreciate"] : _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
