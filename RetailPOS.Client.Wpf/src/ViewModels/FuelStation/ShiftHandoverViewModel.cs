/*
 * Backs a fuel-station pump handover screen. ShiftHandoverViewModel loads active users, the
 * terminal's open shift, one HandoverMeterRow per nozzle and the existing handover segments. The
 * user enters closing meters, cash, an optional time and the receiving attendant, and SaveAsync
 * checks these, sends one CreateHandoverDto and reloads. Each meter row calls back into the view
 * model when its text changes, so TotalLiters is re-announced. SalesmanAccountRow wraps a salesman
 * account DTO with editable handed-in amounts, post/unpost flags and a state symbol.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// A salesman's row of the shifts reconciliation sheet. CashText/CardText are the amounts he
/// actually handed in.
/// </summary>
public sealed partial class SalesmanAccountRow : ObservableObject
{
    /// <summary>
    /// Amounts fill the cells only once the salesman has handed in; otherwise they start empty.
    /// "0.##" drops trailing zeros in the current culture, so 12.50 shows as "12.5".
    /// </summary>
    public SalesmanAccountRow(SalesmanAccountDto dto, string name)
    {
        Dto  = dto;
        Name = name;
        CashText = dto.HandedIn ? dto.CashHandedIn.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        CardText = dto.HandedIn ? dto.CardHandedIn.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
    }

    public SalesmanAccountDto Dto { get; }
    public int                UserId { get => Dto.UserId; }
    public string             Name   { get; }

    [ObservableProperty] private string cashText;
    [ObservableProperty] private string cardText;

    /// <summary>
    /// A zero difference leaves nothing to post, and a row with user id 0 is never postable.
    /// </summary>
    public bool CanPost   { get => Dto.HandedIn && !Dto.Posted && Dto.Difference != 0 && Dto.UserId != 0; }
    public bool CanUnpost { get => Dto.Posted; }

    public string State
    {
        get
        {
            // Posted wins over everything, not handed in shows blank, and otherwise the sign of
            // Difference decides: -3 gives "−", 0 gives "=".
            if (Dto.Posted) return "✓";
            if (!Dto.HandedIn) return "";
            return Dto.Difference < 0 ? "−" : Dto.Difference > 0 ? "+" : "=";
        }
    }
}

/// <summary>
/// Hands the pumps over from one attendant to the next: every nozzle gets its closing meter,
/// one row says who handed over to whom and when, and the cash in hand is counted.
/// Everything is recorded against the terminal's open shift.
/// </summary>
public partial class ShiftHandoverViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IShiftApiClient _shifts;
    private readonly IUserManagementApiClient _users;
    private readonly UserSessionService _session;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Yes/no prompt that gates deletion; it defaults to ConfirmPrompt.Ask when none is injected.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public ObservableCollection<UserListItemDto>    Users    { get; } = new();
    public ObservableCollection<HandoverMeterRow>   Meters   { get; } = new();
    public ObservableCollection<HandoverSegmentDto> Segments { get; } = new();

    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private UserListItemDto? fromUser;
    [ObservableProperty] private UserListItemDto? toUser;
    [ObservableProperty] private string cashText = string.Empty;
    [ObservableProperty] private string handedAtText = string.Empty;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ShiftHandoverViewModel(
        IPumpRoutineApiClient routine,
        IShiftApiClient shifts,
        IUserManagementApiClient users,
        UserSessionService session,
        LocalizationService loc,
        Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _shifts  = shifts;
        _users   = users;
        _session = session;
        _loc     = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;

        // Loading starts without being awaited; any failure ends up in StatusMessage through
        // LoadAsync's catch.
        _ = LoadCommand.ExecuteAsync(null);
    }

    /// <summary>Liters sold across all nozzles, from the entered closing meters.</summary>
    public decimal TotalLiters => Meters.Sum(m => m.Liters);

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Users are fetched only on the first load, active ones sorted by name, so later
            // reloads keep the same instances that FromUser and ToUser point to.
            if (Users.Count == 0)
                foreach (var u in (await _users.GetUsersAsync()).Where(u => u.IsActive).OrderBy(u => u.FullName))
                    Users.Add(u);

            ShiftSessionId = await _shifts.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // The grids are cleared before the no-shift check, so a terminal without an open shift
            // shows them empty.
            Meters.Clear();
            Segments.Clear();
            if (ShiftSessionId is not { } openId)
            {
                StatusMessage = _loc["Handover.NoShift"];
                return;
            }

            foreach (var m in await _routine.GetHandoverMetersAsync(openId))
                Meters.Add(new HandoverMeterRow(m, () => OnPropertyChanged(nameof(TotalLiters))));

            foreach (var seg in await _routine.GetHandoverSegmentsAsync(openId))
                Segments.Add(seg);

            // Whoever holds the pumps now is the one handing over.
            var current = Segments.LastOrDefault()?.AttendantName;
            // Matches the last segment's attendant by full name. With no segments or no match it
            // falls back to the logged-in user, and it may still end up null.
            FromUser = Users.FirstOrDefault(u => u.FullName == current) ??
                       Users.FirstOrDefault(u => u.Id == _session.UserId);

            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (ShiftSessionId is not { } shiftId)
        {
            StatusMessage = _loc["Handover.NoShift"];
            return;
        }
        if (FromUser is null || ToUser is null)
        {
            StatusMessage = "Pick who hands over and who takes over.";
            return;
        }

        // Readings are keyed by nozzle id. The first meter that doesn't parse stops the save and
        // names that nozzle.
        var readings = new Dictionary<int, decimal>();
        foreach (var m in Meters)
        {
            if (!decimal.TryParse(m.MeterText, out var meter))
            {
                StatusMessage = "Enter the meter of " + m.Name + ".";
                return;
            }
            readings[m.NozzleId] = meter;
        }

        decimal cash = 0m;
        // Blank cash counts as 0. A non-blank value must parse and be non-negative, so "-5" is
        // rejected.
        if (!string.IsNullOrWhiteSpace(CashText) && (!decimal.TryParse(CashText, out cash) || cash < 0))
        {
            StatusMessage = "Enter a valid amount.";
            return;
        }

        // A blank time is sent as null.
        DateTime? at = null;
        if (!string.IsNullOrWhiteSpace(HandedAtText))
        {
            if (!TankDryOutCountViewModel.TryParseTime(HandedAtText, out var parsed))
            {
                StatusMessage = _loc["Common.BadDateTime"];
                return;
            }
            at = parsed;
        }

        IsBusy = true;
        try
        {
            await _routine.RecordHandoverAsync(new CreateHandoverDto(
                shiftId, FromUser.Id, ToUser.Id, cash, readings, at, Notes));

            // FromUser is kept here because the reload below sets it to the new current holder.
            CashText = HandedAtText = string.Empty;
            Notes    = null;
            ToUser   = null;
            await LoadAsync();
            // Set after the reload because a successful LoadAsync clears StatusMessage.
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(HandoverSegmentDto? segment)
    {
        // Segments without a HandoverId are ignored silently. Nothing is deleted unless the prompt
        // is confirmed.
        if (segment?.HandoverId is not { } id) return;
        if (!_confirm(_loc["Handover.ConfirmDelete"])) return;

        try
        {
            await _routine.DeleteHandoverAsync(id);
            await LoadAsync();
            // Set after the reload for the same reason as in SaveAsync.
            StatusMessage = "Deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}

/// <summary>One nozzle's closing-meter cell. Starting meter is shown for reference only.</summary>
public partial class HandoverMeterRow : ObservableObject
{
    private readonly Action _changed;

    public HandoverMeterRow(HandoverMeterDto m, Action changed)
    {
        NozzleId   = m.NozzleId;
        Name       = m.NozzleName;
        Product    = m.ProductName;
        StartMeter = m.StartMeter;
        _changed   = changed;
        // Prefills the cell with the starting meter by writing the backing field, which skips the
        // generated setter and so fires no change callback during construction.
        meterText  = m.StartMeter.ToString("0.##");
    }

    public int NozzleId { get; }
    public string Name { get; }
    public string Product { get; }
    public decimal StartMeter { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Liters))]
    private string meterText;

    /// <summary>
    /// Closing minus starting meter. Unparseable text or a value below the start gives 0. For
    /// example, start 1000 with "1042.5" gives 42.5, while "990" gives 0.
    /// </summary>
    public decimal Liters => decimal.TryParse(MeterText, out var m) && m >= StartMeter ? m - StartMeter : 0m;

    /// <summary>
    /// The generated setter calls this after MeterText changes, which tells the owning view model
    /// to refresh its total.
    /// </summary>
    partial void OnMeterTextChanged(string value) => _changed();
}
