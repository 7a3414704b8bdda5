/*
 * A WPF view model for a fleet-account collections screen. It loads each customer's balance row
 * from the pump routine API into Accounts. Each command (prepaid toggle, statements, reminders,
 * late fees, receiving a payment, saving a statement file) calls the API and then reloads the
 * list, so the totals and the selection follow the server's state. Commands catch their own errors
 * and show them in StatusMessage instead of throwing. Permission checks gate the commands that
 * move money, and the broader batch actions ask first through the confirm delegate.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class FleetCollectionsViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly ISystemSettingsApiClient _settings;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly Func<string, bool> _confirm;

    public FleetCollectionsViewModel(
        IPumpRoutineApiClient routine,
        ISystemSettingsApiClient settings,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _settings = settings;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // The delegate gets the prompt text and returns true to go ahead; when none is passed,
        // ConfirmPrompt.Ask is used.
        _confirm = confirm ?? ConfirmPrompt.Ask;

        BankChoice = new BankAccountChoice();
        // InitAsync is started without being awaited, so the constructor returns while Accounts is
        // still empty and the setting and rows arrive later.
        InitAsync();
    }

    public ObservableCollection<FleetCollectionRow> Accounts { get; } = new();
    public BankAccountChoice BankChoice { get; }
    /// <summary>
    /// The chosen entry is forwarded to BankChoice and sent as the payment mode in
    /// ReceiveWithDiscountDto.
    /// </summary>
    public IReadOnlyList<string> PaymentModes { get; } = new[] { "Cash", "Bank", "Cheque", "Wallet" };

    [ObservableProperty] private FleetCollectionRow? _selected;
    /// <summary>
    /// Parsed as the late-fee percentage in ChargeLateFeesAsync, where it must be greater than
    /// zero.
    /// </summary>
    [ObservableProperty] private string _lateFeePctText = "2";
    [ObservableProperty] private string _reminderDaysText = string.Empty;

    // Receive-payment fields — one entry line.
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _discountText = string.Empty;
    [ObservableProperty] private string _paymentMode = "Cash";
    [ObservableProperty] private string? _reference;

    /// <summary>
    /// The default range runs from the first of the current month through today, so on the 15th it
    /// covers the 1st to the 15th.
    /// </summary>
    [ObservableProperty] private DateTime _statementFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _statementTo = DateTime.Today;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// These totals are computed rather than stored and raise no change notice of their own;
    /// LoadAsync raises both after it refills Accounts.
    /// </summary>
    public decimal TotalBalance => Accounts.Sum(a => a.Dto.Balance);
    public decimal TotalOverdue => Accounts.Sum(a => a.Dto.Overdue);

    /// <summary>
    /// Generated change hook that keeps BankChoice in step with the mode, so IdFor(PaymentMode) in
    /// ReceiveAsync returns the account for the current mode.
    /// </summary>
    partial void OnPaymentModeChanged(string value) => BankChoice.SetMode(value);

    private async Task InitAsync()
    {
        try
        {
            ReminderDaysText = await _settings.GetValueAsync(
                "FuelStation.ReminderEveryDays", CancellationToken.None) ?? string.Empty;
            // The accounting client is looked up at run time; when it is absent, BankChoice is
            // simply left unloaded.
            if (App.Services?.GetService(typeof(IAccountingApiClient)) is IAccountingApiClient accounting)
                await BankChoice.LoadAsync(accounting);
        }
        catch
        {
            // Both are optional conveniences; the grid still loads.
        }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The selected customer's id is captured before Clear, because the old row objects are
            // replaced by new ones.
            var keep = Selected?.Dto.CustomerId;
            Accounts.Clear();
            var rows = await _routine.GetFleetCollectionsAsync(CancellationToken.None);
            foreach (var r in rows) Accounts.Add(new FleetCollectionRow(r));

            // The selection is restored by id onto the new row; if that customer is gone or
            // nothing was selected, Selected becomes null.
            Selected = Accounts.FirstOrDefault(a => a.Dto.CustomerId == keep);

            OnPropertyChanged(nameof(TotalBalance));
            OnPropertyChanged(nameof(TotalOverdue));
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
    private async Task TogglePrepaidAsync()
    {
        if (Selected is null)
        {
            StatusMessage = _loc["Collections.PickCustomer"];
            return;
        }
        if (!_permissions.CanApprove(PermissionModule.FleetAccounts))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            await _routine.SetPrepaidOnlyAsync(Selected.Dto.CustomerId, !Selected.Dto.PrepaidOnly,
                CancellationToken.None);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SendStatementAsync()
    {
        // With a selection, only that customer is sent. Otherwise every row with a positive
        // balance is sent, so 3 of 5 rows with balances gives 3 ids.
        var ids = Selected is not null
            ? [Selected.Dto.CustomerId]
            : Accounts.Where(a => a.Dto.Balance > 0).Select(a => a.Dto.CustomerId).ToList();
        // With nobody to send to, the command returns quietly and sets no message.
        if (ids.Count == 0) return;
        // A whole-board batch is the risky one — it writes to every balance holder's
        // email. A single customer is one letter, so it goes without asking.
        if (Selected is null && !_confirm(string.Format(_loc["Collections.ConfirmSendAll"], ids.Count))) return;

        try
        {
            var sent = await _routine.SendFleetStatementsAsync(ids, CancellationToken.None);
            // Shows how many went out against how many were asked for, such as 4 of 5.
            StatusMessage = string.Format(_loc["Collections.Sent"], sent, ids.Count);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SendRemindersAsync()
    {
        try
        {
            var sent = await _routine.SendDueRemindersAsync(true, CancellationToken.None);
            StatusMessage = string.Format(_loc["Collections.RemindersSent"], sent);
            // Reloads so the rows reflect whatever the reminder run changed.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveReminderDaysAsync()
    {
        // Blank text is allowed and saved as empty; anything else must be a whole number from 0 to
        // 90. For example, "7" passes, while "91" and "abc" are rejected. Surrounding spaces pass
        // TryParse and are trimmed only when saving.
        if (!string.IsNullOrWhiteSpace(ReminderDaysText)
            && (!int.TryParse(ReminderDaysText, out var days) || days < 0 || days > 90))
        {
            StatusMessage = _loc["Collections.BadDays"];
            return;
        }
        try
        {
            await _settings.SetValueAsync("FuelStation.ReminderEveryDays", ReminderDaysText.Trim(),
                CancellationToken.None);
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ChargeLateFeesAsync()
    {
        if (!_permissions.CanApprove(PermissionModule.FleetAccounts))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Any positive decimal is accepted, with no upper limit; "0", negative values and
        // unparsable text are rejected.
        if (!decimal.TryParse(LateFeePctText, out var pct) || pct <= 0)
        {
            StatusMessage = _loc["Collections.BadPct"];
            return;
        }

        // This count, taken from the last loaded rows, is used only for the guard and the
        // confirmation text; the server call takes just the percentage.
        var overdue = Accounts.Count(a => a.Dto.Overdue > 0);
        if (overdue == 0)
        {
            StatusMessage = _loc["Collections.NoneOverdue"];
            return;
        }
        if (!_confirm(string.Format(_loc["Collections.ConfirmLateFee"], pct, overdue))) return;

        try
        {
            var notes = await _routine.ChargeLateFeesAsync(pct, CancellationToken.None);
            // An empty list of notes from the server is reported as already charged; otherwise the
            // notes are joined with semicolons.
            StatusMessage = notes.Count == 0
                ? _loc["Collections.AlreadyCharged"]
                : string.Format(_loc["Collections.Charged"], string.Join("; ", notes));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ReceiveAsync()
    {
        if (Selected is null)
        {
            StatusMessage = _loc["Collections.PickCustomer"];
            return;
        }
        // Add permission on either the ledger or fleet accounts is enough to receive a payment.
        if (!_permissions.CanAdd(PermissionModule.Ledger)
            && !_permissions.CanAdd(PermissionModule.FleetAccounts))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }

        // A blank amount or discount counts as zero, so a discount-only entry sends an amount of
        // 0.
        decimal amount = 0, discount = 0;
        if (!string.IsNullOrWhiteSpace(AmountText) && !decimal.TryParse(AmountText, out amount))
        {
            StatusMessage = "Enter a valid amount.";
            return;
        }
        if (!string.IsNullOrWhiteSpace(DiscountText) && !decimal.TryParse(DiscountText, out discount))
        {
            StatusMessage = "Enter a valid amount.";
            return;
        }

        try
        {
            await _routine.ReceiveWithDiscountAsync(new ReceiveWithDiscountDto(
                Selected.Dto.CustomerId, amount, discount, PaymentMode,
                BankChoice.IdFor(PaymentMode), Reference, _session.TerminalId),
                CancellationToken.None);

            // The entry fields are cleared only after a successful call, so a failed receipt keeps
            // the typed values for another try.
            AmountText = DiscountText = string.Empty;
            Reference = null;
            StatusMessage = _loc["CashDrops.Saved"];
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveStatementFileAsync()
    {
        if (Selected is null)
        {
            StatusMessage = _loc["Collections.PickCustomer"];
            return;
        }
        // The suggested file name joins the customer name with the end date, for example
        // "Statement Acme 2024-05-31.html".
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Web page|*.html",
            FileName = $"Statement {Selected.Dto.Name} {StatementTo:yyyy-MM-dd}.html"
        };
        // ShowDialog returns a nullable bool; null or false means the user cancelled, so no
        // statement is built.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        try
        {
            var html = await _routine.BuildStatementHtmlAsync(
                Selected.Dto.CustomerId, StatementFrom, StatementTo, CancellationToken.None);
            // Write errors land in StatusMessage through the same catch as API errors.
            System.IO.File.WriteAllText(dialog.FileName, html);
            StatusMessage = string.Format(_loc["Collections.StatementSaved"], dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}

/// <summary>
/// Grid row that wraps the server DTO and adds display-only properties; the view model reads all
/// data through Dto.
/// </summary>
public sealed class FleetCollectionRow
{
    public FleetCollectionRow(FleetCollectionDto d) => Dto = d;

    public FleetCollectionDto Dto { get; }
    /// <summary>
    /// True only for a strictly positive overdue amount.
    /// </summary>
    public bool IsOverdue => Dto.Overdue > 0;
    /// <summary>
    /// Shows a check mark for prepaid-only customers and an empty cell otherwise.
    /// </summary>
    public string PrepaidText => Dto.PrepaidOnly ? "✓" : "";
}
