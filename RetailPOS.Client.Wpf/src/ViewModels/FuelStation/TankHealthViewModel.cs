/*
 * Runs the fuel-station tank health screen. On construction it loads the active tanks and the
 * season loss settings. It then fills the water trend, leak check and month-end collections from
 * the pump routine client. Users can check a tank's dip chart, generate a new chart from tank
 * dimensions and save it over the selected tank's chart, record a transfer between two tanks, and
 * save the summer and winter loss percentages with a summer month range. The generated chart is
 * held in a field between the generate and save commands, so generating must come first. Every
 * command reports failures through StatusMessage instead of throwing.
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
/// Tank healthcheck: water by-pass trend, leak checks,
/// month-end sale-vs-drop, dip chart geometry check and tank transfers.
/// </summary>
public sealed partial class TankHealthViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IFuelStationApiClient _fuel;
    private readonly ISystemSettingsApiClient _settings;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// The confirmation prompt can be injected. When none is given, ConfirmPrompt.Ask is used, so a
    /// caller can supply its own answer without showing a dialog.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public TankHealthViewModel(IPumpRoutineApiClient routine, IFuelStationApiClient fuel,
        ISystemSettingsApiClient settings, UserSessionService session,
        PermissionContext permissions, LocalizationService loc, Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _fuel = fuel;
        _settings = settings;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;

        // Each shape's Key is the value sent in DipChartShapeDto, and only the label is localized.
        // The first shape is selected by default so SelectedShape is never null.
        Shapes =
        [
            new ShapeChoice("Horizontal", loc["TankHealth.ShapeHorizontal"]),
            new ShapeChoice("Vertical", loc["TankHealth.ShapeVertical"]),
            new ShapeChoice("Box", loc["TankHealth.ShapeBox"]),
        ];
        selectedShape = Shapes[0];

        // InitAsync is started but not awaited, so the constructor returns before any data
        // arrives. InitAsync catches its own exceptions and writes them to StatusMessage.
        _ = InitAsync();
    }

    public ObservableCollection<TankDto> Tanks { get; } = new();
    public ObservableCollection<WaterTrendDto> Water { get; } = new();
    public ObservableCollection<LeakCheckDto> Leaks { get; } = new();
    public ObservableCollection<MonthEndCheckDto> MonthEnd { get; } = new();
    public ObservableCollection<string> ChartIssues { get; } = new();
    public IReadOnlyList<ShapeChoice> Shapes { get; }

    /// <summary>
    /// The leak window defaults to the last 30 days up to today. The month-end check uses only the
    /// Year and Month of MonthDate, which defaults to the previous month.
    /// </summary>
    [ObservableProperty] private DateTime leakFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime leakTo = DateTime.Today;
    [ObservableProperty] private DateTime monthDate = DateTime.Today.AddMonths(-1);

    // Dip chart generation
    [ObservableProperty] private TankDto? chartTank;
    [ObservableProperty] private ShapeChoice selectedShape;
    [ObservableProperty] private string lengthText = string.Empty;
    [ObservableProperty] private string diameterText = string.Empty;
    [ObservableProperty] private string widthText = string.Empty;
    /// <summary>
    /// If this text does not parse or is zero or negative, GenerateChartAsync falls back to a step
    /// of 10.
    /// </summary>
    [ObservableProperty] private string stepText = "10";
    /// <summary>
    /// This holds the last chart returned by GenerateChartAsync and is used by
    /// SaveGeneratedChartAsync. It stays set after a save, so it is written to whichever tank is
    /// selected when Save runs.
    /// </summary>
    private IReadOnlyList<TankDipChartEntryDto>? _generated;
    [ObservableProperty] private string generatedText = string.Empty;

    // Transfers
    [ObservableProperty] private TankDto? transferFrom;
    [ObservableProperty] private TankDto? transferTo;
    [ObservableProperty] private string transferLitersText = string.Empty;
    [ObservableProperty] private string transferAtText = string.Empty;
    [ObservableProperty] private string? transferNotes;

    // Seasons
    [ObservableProperty] private string summerPctText = string.Empty;
    [ObservableProperty] private string winterPctText = string.Empty;
    [ObservableProperty] private string summerMonthsText = "4-9";

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    private async Task InitAsync()
    {
        try
        {
            // Only active tanks are listed. ChartTank becomes the first of them, or null when
            // there are none.
            foreach (var t in (await _fuel.GetTanksAsync()).Where(t => t.IsActive))
                Tanks.Add(t);
            ChartTank = Tanks.FirstOrDefault();

            // A missing setting becomes blank text, which TryNormalizePct accepts as clearing the
            // override. A missing month range falls back to "4-9".
            SummerPctText = await _settings.GetValueAsync("FuelStation.SummerLossPct") ?? string.Empty;
            WinterPctText = await _settings.GetValueAsync("FuelStation.WinterLossPct") ?? string.Empty;
            SummerMonthsText = await _settings.GetValueAsync("FuelStation.SummerMonths") ?? "4-9";

            // These run in order inside one try. Each load catches its own errors, so a failed
            // water trend does not skip the leak and month-end loads.
            await LoadWaterAsync();
            await CheckLeaksAsync();
            await LoadMonthEndAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task LoadWaterAsync()
    {
        try
        {
            // The list is cleared before the fetch, so a failed call leaves it empty rather than
            // showing stale rows.
            Water.Clear();
            foreach (var w in await _routine.GetWaterTrendAsync())
                Water.Add(w);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task CheckLeaksAsync()
    {
        try
        {
            Leaks.Clear();
            foreach (var c in await _routine.GetLeakChecksAsync(LeakFrom, LeakTo))
                Leaks.Add(c);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task LoadMonthEndAsync()
    {
        try
        {
            MonthEnd.Clear();
            foreach (var m in await _routine.GetMonthEndCheckAsync(MonthDate.Year, MonthDate.Month))
                MonthEnd.Add(m);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task CheckChartAsync()
    {
        // With no tank selected the command does nothing and sets no message.
        if (ChartTank is null) return;
        try
        {
            ChartIssues.Clear();
            var issues = await _routine.CheckDipChartAsync(ChartTank.Id);
            foreach (var i in issues)
                ChartIssues.Add(MessageTranslator.Translate(i));
            // A check that finds no issues adds one localized "OK" line, so the list is not left
            // blank after a successful check.
            if (issues.Count == 0)
                ChartIssues.Add(_loc["TankHealth.ChartOk"]);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// The day sheet's rule. In a comma-decimal culture both "12,5" and "12.5" read as 12.5. In
    /// en-US, "12,5" reads as 125 because thousands separators are allowed.
    /// </summary>
    private static bool Num(string text, out decimal value) => DaySheetViewModel.Num(text, out value);

    [RelayCommand]
    private async Task GenerateChartAsync()
    {
        // Length and diameter are required. Width is optional: its parse result is ignored.
        if (!Num(LengthText, out var length) || !Num(DiameterText, out var diameter))
        {
            StatusMessage = _loc["TankHealth.EnterSize"];
            return;
        }
        Num(WidthText, out var width);
        if (!Num(StepText, out var step) || step <= 0) step = 10;

        try
        {
            _generated = await _routine.GenerateDipChartAsync(
                new DipChartShapeDto(SelectedShape.Key, length, diameter, width, step));
            // The count and the volume of the last entry are shown. For example, 12345.6 formatted
            // with N0 reads "12,346" in en-US. An empty result throws inside the try and ends up
            // in StatusMessage.
            GeneratedText = string.Format(_loc["TankHealth.Generated"], _generated.Count,
                _generated[^1].VolumeLiters.ToString("N0"));
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveGeneratedChartAsync()
    {
        if (ChartTank is null || _generated is null)
        {
            StatusMessage = _loc["TankHealth.GenerateFirst"];
            return;
        }
        // The checks run in this order: a chart must exist, then edit rights are needed, then the
        // user is asked. This way nobody is prompted for a save that would be refused.
        if (!_permissions.CanEdit(PermissionModule.Tanks))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (!_confirm(string.Format(_loc["TankHealth.ConfirmReplaceChart"], ChartTank.Name))) return;

        try
        {
            // After saving, the dip chart check runs again so ChartIssues reflects the chart now
            // stored.
            await _fuel.SaveDipChartEntriesAsync(ChartTank.Id, _generated.ToList());
            StatusMessage = _loc["CashDrops.Saved"];
            await CheckChartAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task TransferAsync()
    {
        if (TransferFrom is null || TransferTo is null)
        {
            StatusMessage = _loc["TankHealth.PickTanks"];
            return;
        }
        if (!Num(TransferLitersText, out var liters) || liters <= 0)
        {
            StatusMessage = "Enter the liters moved.";
            return;
        }
        DateTime? at = null;
        // The time is optional. Blank sends a null timestamp, and text that does not parse stops
        // the transfer.
        if (!string.IsNullOrWhiteSpace(TransferAtText))
        {
            if (!TankDryOutCountViewModel.TryParseTime(TransferAtText, out var parsed))
            {
                StatusMessage = _loc["Common.BadDateTime"];
                return;
            }
            at = parsed;
        }

        try
        {
            // A missing session user id is sent as 0.
            await _routine.TransferBetweenTanksAsync(
                new TankTransferDto(TransferFrom.Id, TransferTo.Id, liters, at, TransferNotes),
                _session.UserId ?? 0);
            // Both texts and the notes are cleared, but the selected tanks are kept for the next
            // transfer.
            TransferLitersText = TransferAtText = string.Empty;
            TransferNotes = null;
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveSeasonAsync()
    {
        // Saving season settings needs approve rights, not just edit rights.
        if (!_permissions.CanApprove(PermissionModule.Tanks))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Both percentages are validated before anything is written.
        if (!TryNormalizePct(SummerPctText, out var s) || !TryNormalizePct(WinterPctText, out var w))
        {
            StatusMessage = _loc["TankHealth.BadPct"];
            return;
        }

        // int.TryParse accepts surrounding whitespace, so "4 - 09" gives from 4 and to 9 and is
        // saved as "4-9". Both numbers must be 1-12, and their order is not checked, so "10-3" is
        // accepted.
        var months = (SummerMonthsText ?? "").Split('-');
        if (months.Length != 2
            || !int.TryParse(months[0], out var from)
            || !int.TryParse(months[1], out var to)
            || from is < 1 or > 12 || to is < 1 or > 12)
        {
            StatusMessage = _loc["TankHealth.BadMonths"];
            return;
        }

        try
        {
            // The three settings are written one after another. If a later write fails, the
            // earlier ones stay saved.
            await _settings.SetValueAsync("FuelStation.SummerLossPct", s);
            await _settings.SetValueAsync("FuelStation.WinterLossPct", w);
            await _settings.SetValueAsync("FuelStation.SummerMonths", $"{from}-{to}");
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Blank clears the override; otherwise 0-10 inclusive.</summary>
    internal static bool TryNormalizePct(string t, out string norm)
    {
        // Blank input yields an empty string and success, which is what clears the stored value.
        norm = string.Empty;
        if (string.IsNullOrWhiteSpace(t)) return true;
        if (!Num(t, out var v) || v < 0 || v > 10) return false;
        // Invariant formatting stores a point decimal, so "7,5" read in a comma-decimal culture is
        // saved as "7.5".
        norm = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }
}
