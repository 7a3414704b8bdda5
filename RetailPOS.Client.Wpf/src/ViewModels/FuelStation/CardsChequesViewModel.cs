/*
 * Loads the card takings still to settle, the past card settlements and the cheques for a date
 * window from the card and cheque API into three observable lists, and lets the desk act on them.
 * Ticking a taking row calls back into the view model so the live summary and fee text refresh.
 * Settling, deleting a settlement and moving a cheque's status each check a cashbox permission,
 * call the API, then reload every list through LoadAsync. Errors are not thrown to the view; they
 * become the status message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Cards &amp; cheques desk: tick the lanes' unsettled card takings, see them total to
/// the settlement credit, then save. Cheques carry their own lifecycle
/// (Pending/Deposited/Cleared/Bounced), moved on their own buttons. Gated by the cashbox permission.</summary>
public partial class CardsChequesViewModel : ObservableObject
{
    private readonly ICardChequeApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly Func<string, bool> _confirm;

    public CardsChequesViewModel(ICardChequeApiClient api,
        PermissionContext permissions, LocalizationService loc, Func<string, bool>? confirm = null)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // With no confirm delegate given, ConfirmPrompt.Ask is used; passing one lets a caller
        // answer the delete and bounce prompts without a dialog.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // The first load starts here but is not awaited, so the lists fill in later and any load
        // error shows only as StatusMessage.
        LoadAsync();
    }

    public ObservableCollection<CardTakingRow> Takings { get; } = new();
    public ObservableCollection<CardSettlementDto> Settlements { get; } = new();
    public ObservableCollection<ChequeRow> Cheques { get; } = new();

    /// <summary>
    /// LoadAsync reads FromDate and ToDate on each run, so changing them takes effect on the next
    /// load.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    /// <summary>
    /// Kept as raw text and parsed by DaySheetViewModel.Num, both for the live fee and again on
    /// save.
    /// </summary>
    [ObservableProperty] private string? creditedText = string.Empty;
    [ObservableProperty] private DateTime settledOn = DateTime.Today;
    [ObservableProperty] private string? statusMessage;

    /// <summary>The ticked days' gross takings - what the settlement credit should total up to.</summary>
    public decimal SelectedTotal =>
        Takings.Where(t => t.IsSelected).Sum(t => t.Dto.Amount);

    /// <summary>
    /// The fee is the ticked total minus the typed credit: ticking 1,000.00 and typing 980 shows
    /// 20.00, while text that does not parse shows "-".
    /// </summary>
    public string SelectedText => string.Format(_loc["Cards.Selected"],
        Takings.Count(t => t.IsSelected), SelectedTotal.ToString("N2"),
        // the fee the bank kept, live as the credit is typed
        DaySheetViewModel.Num(CreditedText, out var credited)
            ? (SelectedTotal - credited).ToString("N2") : "-");

    /// <summary>
    /// Internal so rows can call it; only SelectedText is notified, because SelectedTotal is
    /// computed on each read.
    /// </summary>
    internal void RaiseSelection() => OnPropertyChanged(nameof(SelectedText));

    partial void OnCreditedTextChanged(string? value) => RaiseSelection();

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The rows are rebuilt as new, unticked objects, so every reload drops all ticks.
            Takings.Clear();
            foreach (var row in await _api.GetUnsettledCardTakingsAsync(FromDate, ToDate))
                Takings.Add(new CardTakingRow(row, this));

            Settlements.Clear();
            foreach (var s in await _api.GetCardSettlementsAsync(FromDate, ToDate))
                Settlements.Add(s);

            // Cheques: anything still to come (due within 60 days) plus what already moved this
            // while - the desk resolves the open ones.
            Cheques.Clear();
            // The upper bound runs 60 days past ToDate, so cheques due after the window still
            // appear.
            foreach (var c in await _api.GetChequesAsync(FromDate, ToDate.AddDays(60)))
                Cheques.Add(new ChequeRow(c));
            // Refreshes the summary, since the rebuilt rows left nothing ticked.
            RaiseSelection();

            var due = Cheques.Count(c => c.Dto.IsDue);
            // Set only when at least one cheque is due; otherwise the previous message stays.
            if (due > 0) StatusMessage = string.Format(_loc["Cheques.Due"], due);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task SettleAsync()
    {
        // Settling needs add rights on the cashbox module.
        if (!_permissions.CanAdd(PermissionModule.CASHBOX)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }

        var keys = Takings.Where(t => t.IsSelected).Select(t => t.Dto.Key).ToList();
        if (keys.Count == 0) { StatusMessage = _loc["Cards.TickFirst"]; return; }
        // The raw text is echoed back in the message when it cannot be parsed.
        if (!DaySheetViewModel.Num(CreditedText, out var credited))
        { StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], CreditedText); return; }

        try
        {
            var result = await _api.SettleCardTakingsAsync(
                new SettleCardsDto(keys, credited, SettledOn, null));
            // The credit box is cleared before the reload, and the message is set after it so the
            // reload's due-cheque message cannot overwrite the result.
            CreditedText = string.Empty;
            await LoadAsync();
            // The count, gross, credit and fee shown come from the server's result, not from the
            // local selection.
            StatusMessage = string.Format(_loc["Cards.Settled"],
                result.Takings, result.Gross.ToString("N2"),
                result.Credited.ToString("N2"), result.Fee.ToString("N2"));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteSettlementAsync(CardSettlementDto? row)
    {
        if (row == null) return;
        if (!_permissions.CanDelete(PermissionModule.CASHBOX)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        // Declining the prompt returns without any message.
        if (!_confirm(string.Format(_loc["Cards.ConfirmDelete"],
                row.SettledOn.ToString("d"), row.Gross.ToString("N2")))) return;
        try
        {
            await _api.DeleteCardSettlementAsync(row.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    // ---------------------------------------------------------------------- cheques

    [RelayCommand]
    private async Task SaveChequeAsync(ChequeRow? row)
    {
        if (row == null) return;
        if (!_permissions.CanEdit(PermissionModule.CASHBOX)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        try
        {
            // Sends the row's edited fields with the original id; there is no reload, so Dto keeps
            // the old values while the row shows the edits.
            await _api.UpdateChequeAsync(new UpdateChequeDto(
                row.Dto.Id, row.ChequeNo, row.BankName, row.DueDate, row.Notes));
            StatusMessage = _loc["Cheques.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private Task DepositAsync(ChequeRow? row) => SetStatusAsync(row, "Deposited");

    [RelayCommand]
    private Task ClearAsync(ChequeRow? row) => SetStatusAsync(row, "Cleared");

    [RelayCommand]
    private Task BounceAsync(ChequeRow? row) => SetStatusAsync(row, "Bounced");

    [RelayCommand]
    private Task UndoAsync(ChequeRow? row) => SetStatusAsync(row, "Pending");

    /// <summary>
    /// Shared by the four status buttons; the status strings must match the ones in the switch
    /// below and in ChequeRow.
    /// </summary>
    private async Task SetStatusAsync(ChequeRow? row, string status)
    {
        if (row == null) return;
        if (!_permissions.CanEdit(PermissionModule.CASHBOX)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }

        // Only a bounce asks for confirmation; the prompt shows "-" when the cheque has no number.
        if (status == "Bounced"
            && !_confirm(string.Format(_loc["Cheques.ConfirmBounce"],
                row.Dto.ChequeNo ?? "-", row.Dto.PartyName, row.Dto.Amount.ToString("N2"))))
            return;

        try
        {
            // The status change is stamped with today's local date.
            await _api.SetChequeStatusAsync(row.Dto.Id, status, DateTime.Today);
            await LoadAsync();
            // Row is the object from before the reload, so the number shown comes from its Dto.
            // The default arm covers Bounced.
            StatusMessage = string.Format(_loc["Cheques.StatusSet"], row.Dto.ChequeNo ?? "-",
                status switch
                {
                    "Deposited" => _loc["Cheques.StatusDeposited"],
                    "Cleared" => _loc["Cheques.StatusCleared"],
                    "Pending" => _loc["Cheques.StatusPending"],
                    _ => _loc["Cheques.StatusBounced"],
                });
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }
}

/// <summary>One bank card lane for the period, with a tick marking it into the next settlement.</summary>
public sealed partial class CardTakingRow : ObservableObject
{
    private readonly CardsChequesViewModel _owner;
    /// <summary>
    /// Holding the owner lets a tick change refresh the owner's summary text.
    /// </summary>
    public CardTakingRow(CardTakingDto dto, CardsChequesViewModel owner) { Dto = dto; _owner = owner; }
    public CardTakingDto Dto { get; }

    [ObservableProperty] private bool isSelected;
    partial void OnIsSelectedChanged(bool value) => _owner.RaiseSelection();
}

/// <summary>A cheque with its own editable desk fields. Status moves on their own buttons.</summary>
public sealed partial class ChequeRow : ObservableObject
{
    /// <summary>
    /// The editable fields start as copies of the DTO's values; editing them leaves Dto unchanged.
    /// </summary>
    public ChequeRow(ChequeDto dto)
    {
        Dto = dto;
        chequeNo = dto.ChequeNo;
        bankName = dto.BankName;
        dueDate = dto.DueDate;
        notes = dto.Notes;
    }

    public ChequeDto Dto { get; }

    /// <summary>Open = still awaited (Pending, or Deposited awaiting clearance).</summary>
    public bool IsOpen => Dto.Status is "Pending" or "Deposited";

    /// <summary>A forward step (Deposited/Cleared) can be undone back to Pending.</summary>
    public bool CanUndo => Dto.Status is "Deposited" or "Cleared";

    [ObservableProperty] private string? chequeNo;
    [ObservableProperty] private string? bankName;
    [ObservableProperty] private DateTime dueDate;
    [ObservableProperty] private string? notes;
}
