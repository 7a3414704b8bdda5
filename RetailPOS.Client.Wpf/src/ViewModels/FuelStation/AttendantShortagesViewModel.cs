using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Admin side of attendant cash variance: a shift's shortage or surplus is POSTED to the
/// attendant's account, and the balance is SETTLED either as a recovery (collected by cash,
/// bank or wallet into the account picked in <see cref="BankChoice"/>) or as a write-off.
/// </summary>
public partial class AttendantShortagesViewModel : ObservableObject
{
    public AttendantShortagesViewModel(IPumpOperationsApiClient api,
        ISystemSettingsApiClient settings, IAccountingApiClient accountingApi, PermissionContext permissions,
        LocalizationService loc, Func<string, bool>? confirm = null)
    {
        // Callers may inject the confirmation, e.g. one that always answers yes. Otherwise the
        // standard prompt is used.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _api = api;
        _settings = settings;
        _accountingApi = accountingApi;
        _permissions = permissions;
        _loc = loc;
        SettlementKinds = new ObservableCollection<CashDropKindOption>
        {
            new("Recovery", _loc["Attendant.KindRecovery"]),
            new("WriteOff", _loc["Attendant.KindWriteOff"]),
        };
        // Assigning the field directly skips OnSelectedSettlementKindChanged, so the account
        // picker's mode is first set in RefreshAsync after the accounts load.
        selectedSettlementKind = SettlementKinds[0];
        // Not awaited. RefreshAsync catches its own errors and puts them in the status line.
        _ = RefreshAsync();
    }

    /// <summary>System setting holding the current auto-post choice (a plain Yes/No switch).</summary>
    public const string AutoPostSetting = "FuelStation.AutoPostCashVariance";

    private readonly IPumpOperationsApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly IAccountingApiClient _accountingApi;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    // Set while RefreshAsync is reading the setting, so the switch's own ON CHANGE handler
    // doesn't bounce the value straight back to where it came from.
    private bool _loading;
    private readonly Func<string, bool> _confirm;
    // Bumped by each statement load; a load that returns after a newer one started is dropped.
    private int _statementLoad;

    public ObservableCollection<ShiftVarianceToPostDto> Unposted { get; } = new();
    public ObservableCollection<AttendantBalanceDto> Balances { get; } = new();
    public ObservableCollection<AttendantCashEntryDto> Statement { get; } = new();
    public ObservableCollection<CashDropKindOption> SettlementKinds { get; }

    /// <summary>Cash / Bank / Wallet — how a recovery is collected.</summary>
    public ObservableCollection<string> PaymentModeOptions { get; } = new() { "Cash", "Bank", "Wallet" };

    /// <summary>The settlement inflow's account.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>The shift's shortage/surplus per attendant, not yet in their ledger.</summary>
    [ObservableProperty] private ShiftVarianceToPostDto? selectedUnposted;

    /// <summary>Everyone's account balance — what they owe (positive) or are owed (negative).</summary>
    [ObservableProperty] private AttendantBalanceDto? selectedBalance;

    /// <summary>
    /// The setting itself is just a plain true/false value under <see cref="AutoPostSetting"/>.
    /// Flipping the switch writes it straight away (fire and forget — a failure only surfaces
    /// in the status line; the next refresh reads back what is actually stored).
    /// </summary>
    [ObservableProperty] private bool autoPost;

    [ObservableProperty] private CashDropKindOption? selectedSettlementKind;

    [ObservableProperty] private string? selectedPaymentMode = "Cash";

    [ObservableProperty] private string amountText = string.Empty;

    [ObservableProperty] private string? notes;

    [ObservableProperty] private DateTime? settlementDate = DateTime.Today;

    [ObservableProperty] private string? statusMessage;

    partial void OnSelectedBalanceChanged(AttendantBalanceDto? value)
    {
        // Pre-fill with what they owe in full (user can still edit it).
        AmountText = value != null && value.Balance > 0 ? value.Balance.ToString("0.##") : string.Empty;
        // Not awaited. LoadStatementAsync reports its own errors in the status line.
        _ = LoadStatementAsync();
    }

    /// <summary>
    /// Saves the switch's new value, except while RefreshAsync is loading the stored one.
    /// </summary>
    partial void OnAutoPostChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAutoPostAsync(value);
    }

    /// <summary>Switching kind re-points the account picker (a write-off uses Cash mode).</summary>
    partial void OnSelectedSettlementKindChanged(CashDropKindOption? value)
    {
        OnPropertyChanged(nameof(IsRecovery));
        // A write-off always uses Cash mode, whatever payment mode is still selected.
        BankChoice.SetMode(IsRecovery ? SelectedPaymentMode : "Cash");
    }

    partial void OnSelectedPaymentModeChanged(string? value) => BankChoice.SetMode(IsRecovery ? value : "Cash");

    /// <summary>True when the kind is a recovery (raised from OnSelectedSettlementKindChanged).</summary>
    public bool IsRecovery => SelectedSettlementKind?.Kind == "Recovery";

    private async Task SaveAutoPostAsync(bool value)
    {
        try
        {
            // Written as "true"/"false", the form bool.TryParse reads back in RefreshAsync.
            await _settings.SetValueAsync(AutoPostSetting, value ? "true" : "false");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Everything RefreshAsync assigns to AutoPost happens while this flag is set, so the
        // stored value is never written straight back.
        _loading = true;
        try
        {
            string? raw = await _settings.GetValueAsync(AutoPostSetting);
            // A missing or unparsable value reads as off.
            AutoPost = bool.TryParse(raw, out bool parsed) && parsed;
            await BankChoice.LoadAsync(_accountingApi);
            BankChoice.SetMode(IsRecovery ? SelectedPaymentMode : "Cash");

            Unposted.Clear();
            foreach (ShiftVarianceToPostDto s in await _api.GetUnpostedShiftVariancesAsync())
                Unposted.Add(s);

            // The user id is captured before clearing, so the same attendant stays selected after
            // reload. Otherwise the first row is picked, or nothing when the list is empty.
            int? keep = SelectedBalance?.UserId;
            Balances.Clear();
            foreach (AttendantBalanceDto b in await _api.GetAttendantBalancesAsync())
                Balances.Add(b);
            // Picking a different balance reloads the statement and refills the amount.
            SelectedBalance = Balances.FirstOrDefault(b => b.UserId == keep) ?? Balances.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteEntryAsync(AttendantCashEntryDto? entry)
    {
        if (entry == null) return;
        // The permission is checked before the confirmation prompt, so a user without rights is
        // never asked.
        if (!_permissions.CanDelete(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (!_confirm(string.Format(_loc["Attendant.ConfirmDelete"], entry.Kind, entry.Amount.ToString("N2"), entry.EntryDate.ToString("d"))))
            return;
        try
        {
            await _api.DeleteAttendantEntryAsync(entry.Id);
            await RefreshAsync();
            StatusMessage = _loc["Attendant.Deleted"];
        }
        catch (Exception ex)
        {
            // Show a user-readable message for the failure.
            StatusMessage = UserMessage.From(ex);
        }
    }

    private async Task LoadStatementAsync()
    {
        // Cleared first, so with no selection or a failed load the statement shows empty rather
        // than the previous attendant's entries.
        int load = ++_statementLoad;
        Statement.Clear();
        if (SelectedBalance == null) return;
        try
        {
            IEnumerable<AttendantCashEntryDto> entries = await _api.GetAttendantStatementAsync(SelectedBalance.UserId);
            if (load != _statementLoad) return;
            foreach (AttendantCashEntryDto e in entries)
                Statement.Add(e);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task PostSelectedAsync()
    {
        if (SelectedUnposted == null) return;
        await PostAsync(new[] { SelectedUnposted });
    }

    [RelayCommand]
    private async Task PostAllAsync() => await PostAsync(Unposted.ToList());

    /// <summary>Posts each shift's variance to the attendant's account.</summary>
    private async Task PostAsync(IReadOnlyList<ShiftVarianceToPostDto> shifts)
    {
        if (!_permissions.CanEdit(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Only shifts the server accepted are counted. If one fails, the earlier ones stay posted
        // and the rest are not tried.
        int posted = 0;
        try
        {
            foreach (ShiftVarianceToPostDto s in shifts)
            {
                await _api.PostShiftVarianceAsync(s.ShiftSessionId);
                posted++;
            }
            StatusMessage = string.Format(_loc["Attendant.Posted"], posted);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        // Runs on success and failure alike, so the lists show what actually got posted.
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task SaveSettlementAsync()
    {
        if (SelectedBalance == null)
        {
            StatusMessage = _loc["Attendant.PickAttendant"];
            return;
        }
        // A recovery needs edit rights. A write-off needs approve rights.
        if (!(IsRecovery
            ? _permissions.CanEdit(PermissionModule.CashDrops)
            : _permissions.CanApprove(PermissionModule.CashDrops)))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Zero, negative and unparsable amounts are refused. Parsing follows the current culture.
        if (!decimal.TryParse(AmountText, out decimal amount) || amount <= 0)
        {
            StatusMessage = _loc["CashDrops.EnterAmount"];
            return;
        }
        // A past date means the END of that day; today (or no date) sends no time at all.
        DateTime? at = SettlementDate?.Date < DateTime.Today
            ? SettlementDate.Value.Date.AddDays(1).AddMinutes(-1)
            : null;
        // A future date leaves at as null, so without this check the settlement would go out with
        // no time rather than being refused.
        if (SettlementDate?.Date > DateTime.Today)
        {
            StatusMessage = "The date/time can't be in the future.";
            return;
        }
        try
        {
            await _api.RecordAttendantSettlementAsync(new AttendantSettlementDto(
                SelectedBalance.UserId, SelectedSettlementKind!.Kind, amount,
                // Only a recovery carries the payment mode and its picked account.
                IsRecovery ? SelectedPaymentMode! : "Cash",
                IsRecovery ? BankChoice.IdFor(SelectedPaymentMode) : null,
                Notes, at));
            Notes = null;
            StatusMessage = _loc["CashDrops.Saved"];
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
