/*
 * Loads the pump days of a chosen date range, newest first, together with every attendant's PIN
 * status, and lets a user with approve rights on the pump counter sign a day off, take a sign-off
 * back, or set or remove a PIN. Each write checks CanSignOff itself, and the day writes also ask
 * for confirmation. After a write succeeds, the screen reloads both lists through LoadAsync. Any
 * failure, whether loading or writing, is shown in StatusMessage instead of being thrown. The two
 * row classes only hold the values typed into the sheet.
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

/// <summary>One voucher line of the day sheet: who, how much, how
/// money moved.</summary>
public sealed partial class DaySheetVoucherRow : ObservableObject
{
    /// <summary>"Receipt" or "Payment" — the printed voucher word.</summary>
    [ObservableProperty] private string direction = "Receipt";

    [ObservableProperty] private VoucherPartyDto? party;

    /// <summary>The amount as typed.</summary>
    [ObservableProperty] private string amountText = string.Empty;

    /// <summary>"Cash" or "Bank".</summary>
    [ObservableProperty] private string mode = "Cash";

    /// <summary>Free text.</summary>
    [ObservableProperty] private string? notes;
}

/// <summary>A tank's dip reading for the day sheet.</summary>
public sealed partial class DaySheetDipRow : ObservableObject
{
    /// <summary>
    /// Copies the tank's Id and builds a display name with the product in brackets, so a tank "T1"
    /// holding "Diesel" shows as "T1 (Diesel)".
    /// </summary>
    public DaySheetDipRow(TankDto t)
    {
        TankId = t.Id;
        TankName = $"{t.Name} ({t.ProductName})";
    }

    public int TankId { get; }

    public string TankName { get; }

    /// <summary>
    /// Kept as the raw typed text; nothing in this class parses it.
    /// </summary>
    [ObservableProperty] private string litersText = string.Empty;
}

/// <summary>The day's sign-off and the attendants' PINs.
///
/// Lists the days of the chosen range with their sign-off state, and every
/// PIN status. Each write checks <c>CanSignOff</c> itself.</summary>
public partial class DaySignOffViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Gets the prompt text and returns true to go on; when the caller passes none,
    /// ConfirmPrompt.Ask is used.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public DaySignOffViewModel(
        IPumpRoutineApiClient routine,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // Starts the first load without waiting for it, so the constructor returns before Days and
        // Pins are filled; a load error ends up in StatusMessage.
        LoadCommand.ExecuteAsync(null);
    }

    public ObservableCollection<PumpDaySummaryDto> Days { get; } = [];

    public ObservableCollection<UserPinStatusDto> Pins { get; } = [];

    /// <summary>Everyone reads this screen; writes ask this
    /// themselves.</summary>
    public bool CanSignOff => _permissions.CanApprove(PermissionModule.PumpCounter);

    /// <summary>
    /// Defaults to the last fourteen days before today through today, taken when the view model is
    /// built.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-14);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string? notes;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            Days.Clear();
            // Days is cleared before the call, so if the call fails the list stays empty.
            foreach (var d in (await _routine.GetDaySummariesAsync(FromDate, ToDate)).OrderByDescending(d => d.Day))
                Days.Add(d);

            // Keep the selected attendant by Id and put it back in the
            // reloaded collection.
            int? keep = PinUser?.UserId;
            Pins.Clear();
            foreach (var p in await _routine.GetUserPinsAsync()) Pins.Add(p);
            // Becomes null if no attendant was picked or the picked one is no longer returned.
            PinUser = Pins.FirstOrDefault(p => p.UserId == keep);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag never stays set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ApproveAsync(PumpDaySummaryDto? day)
    {
        if (day is null) return;
        if (!CanSignOff)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Declining leaves the day, the notes and the lists untouched.
        if (!_confirm($"Sign off {day.Day:dd-MMM-yyyy}? After this nothing on that day can be changed."))
            return;
        try
        {
            // Sends 0 as the approver when the session has no user Id.
            await _routine.ApproveDayAsync(day.Day, _session.UserId ?? 0, Notes);
            // Notes are cleared only after a successful sign-off; if the call fails, they are kept
            // for a retry.
            Notes = null;
            await LoadAsync();
            StatusMessage = $"{day.Day:dd-MMM-yyyy} signed off.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task UnapproveAsync(PumpDaySummaryDto? day)
    {
        // Returns silently for a day that is not signed off, so only signed-off days can be taken
        // back.
        if (day is null || !day.IsApproved) return;
        if (!CanSignOff)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Taking the sign-off back is asked for just like giving it.
        if (!_confirm($"Take back the sign-off of {day.Day:dd-MMM-yyyy}? That day can then be changed again."))
            return;
        try
        {
            await _routine.UnapproveDayAsync(day.Day);
            await LoadAsync();
            StatusMessage = $"The sign-off of {day.Day:dd-MMM-yyyy} was taken back.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [ObservableProperty] private UserPinStatusDto? pinUser;
    [ObservableProperty] private string newPin = string.Empty;

    [RelayCommand]
    private async Task SetPinAsync()
    {
        // A missing attendant is reported before permission is checked.
        if (PinUser is null) { StatusMessage = "Pick the attendant."; return; }
        if (!CanSignOff)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // An empty or blank PIN is sent as it is; the message below treats it as a removal.
            await _routine.SetUserPinAsync(PinUser.UserId, NewPin);
            // Read before NewPin is reset, so the message matches the PIN that was sent.
            bool cleared = string.IsNullOrWhiteSpace(NewPin);
            NewPin = string.Empty;
            await LoadAsync();
            StatusMessage = cleared ? "PIN removed." : "PIN saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
}
