using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>M4.7 — post till shortages as cash-drop recoveries + attendant balances.</summary>
public partial class AttendantShortagesViewModel : ObservableObject
{
    public const string AutoPostSetting = "FuelStation.AutoPostCashVariance";

    private readonly IPumpOperationsApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly IAccountingApiClient _accountingApi;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private bool _loading;

    public ObservableCollection<ShiftVarianceToPostDto> Unposted { get; } = new();
    public ObservableCollection<AttendantBalanceDto> Balances { get; } = new();
    public ObservableCollection<AttendantCashEntryDto> Statement { get; } = new();

    [ObservableProperty] private ShiftVarianceToPostDto? selectedUnposted;
    [ObservableProperty] private AttendantBalanceDto? selectedBalance;
    [ObservableProperty] private bool autoPost;
    [ObservableProperty] private CashDropKindOption? selectedSettlementKind;
    [ObservableProperty] private string? selectedPaymentMode = "Cash";
    public ObservableCollection<string> PaymentModeOptions { get; } = new() { "Cash", "Bank", "Wallet" };
    public BankAccountChoice BankChoice { get; } = new();
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private string? notes;

    /// <summary>
    /// M4.7 follow-up — kind choices carry an English code (the API contract) but a
    /// localized label, so neither the RTL layout nor the running UI forces English.
    /// </summary>
    public ObservableCollection<CashDropKindOption> SettlementKinds { get; }
    /// <summary>
    /// Throws if no settlement kind is selected; the constructor sets the first kind so it starts
    /// non-null.
    /// </summary>
    public bool IsRecovery => SelectedSettlementKind!.Kind == "Recovery";
    [ObservableProperty] private string? statusMessage;

    public AttendantShortagesViewModel(IPumpOperationsApiClient api,
        ISystemSettingsApiClient settings, IAccountingApiClient accountingApi,
        PermissionContext permissions, LocalizationService loc)
    {
        _api = api;
        _settings = settings;
        _accountingApi = accountingApi;
        _permissions = permissions;
        _loc = loc;
        SettlementKinds = new()
        {
            new("Recovery", _loc["Attendant.KindRecovery"]),
            new("WriteOff", _loc["Attendant.KindWriteOff"]),
        };
        // Set through the field to skip the change handler, which would touch BankChoice before
        // the first refresh has loaded it.
        selectedSettlementKind = SettlementKinds[0];

        _ = RefreshAsync();
    }

    /// <summary>Persist the auto-post switch to shared settings (backlog A-2);
    /// reloading keeps it side-agnostic — the attendant app reads the same key.</summary>
    private async Task SaveAutoPostAsync(bool value)
    {
        try
        {
            await _settings.SetValueAsync(AutoPostSetting, value ? "true" : "false");
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The flag is set before AutoPost is assigned below, so OnAutoPostChanged skips the save;
        // without it every refresh would write the just-read value back to shared settings.
        _loading = true;   // suppress the auto-post save while loading the stored value
        try
        {
            var text = await _settings.GetValueAsync(AutoPostSetting);
            // A missing or unparsable stored value reads as false rather than failing the refresh.
            AutoPost = bool.TryParse(text, out var p) && p;
            // A recovery's bank comes from the admin's accounts grid — the same
            // POSSetting rows the attendant app reads, one source.
            await BankChoice.LoadAsync(_accountingApi);
            // Only a recovery uses the chosen payment mode; a write-off always pins the bank
            // choice to Cash. The same rule is applied wherever the kind or mode changes.
            BankChoice.SetMode(IsRecovery ? SelectedPaymentMode : "Cash");
            Unposted.Clear();
            foreach (var item in await _api.GetUnpostedShiftVariancesAsync())
                Unposted.Add(item);

            // The selected attendant is kept by UserId across the reload; if that attendant has no
            // balance row any more, the first row is selected, or null on an empty list.
            var keep = SelectedBalance?.UserId;
            Balances.Clear();
            foreach (var item in await _api.GetAttendantBalancesAsync())
                Balances.Add(item);
            SelectedBalance = Balances.FirstOrDefault(b => b.UserId == keep) ?? Balances.FirstOrDefault();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { _loading = false; }
    }

    partial void OnAutoPostChanged(bool value)
    {
        if (_loading) return;
        // Fire-and-forget; errors land in StatusMessage inside SaveAutoPostAsync.
        _ = SaveAutoPostAsync(value);
    }

    partial void OnSelectedSettlementKindChanged(CashDropKindOption? value)
    {
        OnPropertyChanged(nameof(IsRecovery));
        BankChoice.SetMode(IsRecovery ? SelectedPaymentMode : "Cash");
    }

    partial void OnSelectedPaymentModeChanged(string? value)
        => BankChoice.SetMode(IsRecovery ? value : "Cash");

    partial void OnSelectedBalanceChanged(AttendantBalanceDto? value)
    {
        // Pre-fill the settlement amount with the full shortage — taking it as one
        // lump is the point; partial payments just lower the number.
        AmountText = value is { Balance: > 0 } ? value.Balance.ToString("0.##") : string.Empty;
        // Not awaited; a quick change of selection can start a second load while the first is
        // still waiting, and only the load for the current selection fills the statement.
        _ = LoadStatementAsync();
    }

    private async Task LoadStatementAsync()
    {
        Statement.Clear();
        var balance = SelectedBalance;
        if (balance is null) return;
        try
        {
            var items = await _api.GetAttendantStatementAsync(balance.UserId);
            if (!ReferenceEquals(balance, SelectedBalance)) return;
            Statement.Clear();
            foreach (var item in items)
                Statement.Add(item);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task PostSelectedAsync()
    {
        // With nothing selected the command does nothing and shows no message.
        if (SelectedUnposted is null) return;
        await PostAsync(new[] { SelectedUnposted });
    }

    [RelayCommand]
    private async Task PostAllAsync() => await PostAsync(Unposted.ToList());

    private async Task PostAsync(IReadOnlyList<ShiftVarianceToPostDto> shifts)
    {
        // Posting records recoveries (Payment) — the cash-drop Edit permission.
        if (!_permissions.CanEdit(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // The count stops at the first shift that throws, so shifts before it stay posted, the
        // rest are not tried, and the exception message replaces the posted count.
        var posted = 0;
        try
        {
            foreach (var shift in shifts)
            {
                await _api.PostShiftVarianceAsync(shift.ShiftSessionId);
                posted++;
            }
            StatusMessage = string.Format(_loc["Attendant.Posted"], posted);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        // Runs even after a failure so the unposted list and balances reflect whatever did post.
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task SaveSettlementAsync()
    {
        if (SelectedBalance is null)
        {
            StatusMessage = _loc["Attendant.PickAttendant"];
            return;
        }
        // A recovery records a Payment (Edit level); a writeoff is a pure loss and
        // requires Approve (M4.7 follow-up).
        var allowed = IsRecovery
            ? _permissions.CanEdit(PermissionModule.CashDrops)
            : _permissions.CanApprove(PermissionModule.CashDrops);
        // A recovery needs Edit on cash drops, a write-off needs Approve; the check comes before
        // amount parsing so a user without rights never gets an amount prompt.
        if (!allowed)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Zero, negative and unparsable amounts are all rejected; parsing uses the current
        // culture, matching the "0.##" pre-fill.
        if (!decimal.TryParse(AmountText, out var amount) || amount <= 0)
        {
            StatusMessage = _loc["CashDrops.EnterAmount"];
            return;
        }
        try
        {
            // Write-off = the attendant is relieved; the −510 P&L charge is posted
            // at approval, not here. Recovery takes the chosen payment mode/bank.
            await _api.RecordAttendantSettlementAsync(new AttendantSettlementDto(
                SelectedBalance.UserId,
                SelectedSettlementKind!.Kind,
                amount,
                IsRecovery ? SelectedPaymentMode! : "Cash",
                IsRecovery ? BankChoice.IdFor(SelectedPaymentMode) : null,
                Notes));
            // Notes are cleared only after a successful save, so a failed save keeps what the user
            // typed.
            Notes = null;
            StatusMessage = _loc["CashDrops.Saved"];
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
