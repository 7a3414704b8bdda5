/*
 * Loads the bank accounts, lets the user pick one with a date range, and lists its bank lines with
 * a tick each, plus two book balances fetched for the end date. Choosing an account triggers a
 * reload, and typing a statement balance recomputes the difference against the cleared balance.
 * Saving compares each row's tick to its loaded state, sends only the changes, then reloads so
 * rows and balances match the server.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class BankReconciliationViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IAccountingApiClient _accounting;
    private readonly LocalizationService _loc;

    public BankReconciliationViewModel(IPumpRoutineApiClient routine, IAccountingApiClient accounting, LocalizationService loc)
    {
        _routine = routine; _accounting = accounting; _loc = loc;
        // Not awaited; when the accounts arrive, assigning Bank fires OnBankChanged, which
        // performs the first load.
        InitAsync();
    }

    public ObservableCollection<BankAccountOptionDto> Banks { get; } = new();
    public ObservableCollection<BankLineRow> Lines { get; } = new();

    [ObservableProperty] private BankAccountOptionDto? bank;
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string statementBalanceText = string.Empty;
    [ObservableProperty] private string? statementRef;
    [ObservableProperty] private decimal bookBalance;
    [ObservableProperty] private decimal clearedBalance;
    [ObservableProperty] private string? differenceText;
    [ObservableProperty] private string? statusMessage;

    private async Task InitAsync()
    {
        try
        {
            var list = await _accounting.GetBankAccountsAsync();
            foreach (var b in list) Banks.Add(b);
            // Prefers the account flagged default, else the first; with no accounts Bank stays
            // null and LoadAsync returns early.
            Bank = Banks.FirstOrDefault(b => b.IsDefault) ?? Banks.FirstOrDefault();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (Bank is null) return;
        try
        {
            // Cleared first so a reload replaces rows instead of appending to them.
            Lines.Clear();
            foreach (var d in await _routine.GetBankLinesAsync(Bank.Id, FromDate, ToDate))
                Lines.Add(new BankLineRow(d));
            BookBalance = await _routine.GetBookBalanceAsync(Bank.Id, ToDate, false);
            ClearedBalance = await _routine.GetBookBalanceAsync(Bank.Id, ToDate, true);
            UpdateDifference();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    partial void OnBankChanged(BankAccountOptionDto? value) => LoadAsync();
    partial void OnStatementBalanceTextChanged(string value) => UpdateDifference();

    private void UpdateDifference()
    {
        // Example: statement text "1000" with a cleared balance of 950 puts "50.00" into the
        // localized template; unparsable text clears the difference.
        if (decimal.TryParse(StatementBalanceText, out var s))
            DifferenceText = string.Format(_loc["Recon.Difference"], (s - ClearedBalance).ToString("N2"));
        else
            DifferenceText = null;
    }

    [RelayCommand]
    private async Task SaveTicksAsync()
    {
        try
        {
            // Newly ticked rows are sent with ToDate and the statement reference, newly unticked
            // ones with nulls.
            var clear = Lines.Where(l => l.IsCleared && !l.Dto.Cleared).Select(l => l.Dto.LineId).ToList();
            var unclear = Lines.Where(l => !l.IsCleared && l.Dto.Cleared).Select(l => l.Dto.LineId).ToList();
            if (clear.Count > 0)
                await _routine.SetClearedAsync(clear, ToDate, StatementRef);
            if (unclear.Count > 0)
                await _routine.SetClearedAsync(unclear, null, null);
            // Reloading refreshes each row's loaded state, so saving again sends nothing until
            // ticks change.
            await LoadAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}

public partial class BankLineRow : ObservableObject
{
    /// <summary>
    /// Dto.Cleared stays the loaded baseline while IsCleared follows the user's tick.
    /// </summary>
    public BankLineRow(BankLineDto d) { Dto = d; isCleared = d.Cleared; }
    public BankLineDto Dto { get; }
    [ObservableProperty] private bool isCleared;
}
