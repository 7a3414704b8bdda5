/*
 * Drives the catering kitchen screen. It loads open events from a week back to six months ahead
 * and selects one. The chosen event's kitchen sheet becomes editable rows, and nonzero send
 * quantities are issued to the kitchen as stock. A date-ranged purchase-need list reloads whenever
 * either date changes, and both the sheet and the list can be rendered as PDFs in a chosen
 * language. A small dish wrapper pairs a dish with an observable picked flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>Kitchen issues, the event kitchen sheet and the purchase-need report.</summary>
public partial class CateringKitchenViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IA4InvoicePrintService? _print;

    /// <summary>
    /// Fields are assigned before the dates because the generated date setters call
    /// LoadPurchaseListAsync, which uses _api. Events load fire-and-forget; failures land in
    /// StatusMessage.
    /// </summary>
    public CateringKitchenViewModel(ICateringApiClient api, PermissionContext permissions,
        UserSessionService session, IA4InvoicePrintService? print = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _print = print;
        FromDate = DateTime.Today;
        ToDate = DateTime.Today.AddDays(7); // this week - kitchen prep shopping window
        PrintLanguage = CateringUi.DefaultPrintLanguage;
        _ = LoadEventsAsync();
    }

    public ObservableCollection<CateringEventListItemDto> Events { get; } = [];
    public ObservableCollection<CateringKitchenRow> Rows { get; } = [];
    public ObservableCollection<CateringPurchaseLineDto> PurchaseLines { get; } = [];

    /// <summary>Print languages for the sheet/list PDFs.</summary>
    public IReadOnlyList<CateringChoice> PrintLanguages { get; } = CateringUi.PrintLanguages;

    [ObservableProperty]
    private string printLanguage = "en";

    [ObservableProperty]
    private CateringEventListItemDto? selectedEvent;

    /// <summary>Cross-view handoff (catering bill): select this event once the list loads.</summary>
    public int? OpenEventId
    {
        get => _openEventId;
        // If the events are already loaded, the match is selected at once. Otherwise the id waits
        // for LoadEventsAsync, which consumes it.
        set { _openEventId = value; if (value is { } id) { var e = Events.FirstOrDefault(x => x.Id == id); if (e is not null) SelectedEvent = e; } }
    }
    private int? _openEventId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSheet))]
    private CateringKitchenSheetDto? sheet;

    [ObservableProperty]
    private int? guestsOverride;

    [ObservableProperty]
    private DateTime fromDate;

    [ObservableProperty]
    private DateTime toDate;

    [ObservableProperty]
    private decimal purchaseTotal;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    public bool HasSheet => Sheet is not null;

    /// <summary>Permission-driven visibility: the issue button hides without stock-issue rights.</summary>
    public bool CanIssue =>
        _permissions.CanAdd(PermissionModule.CateringKitchen) ||
        _permissions.CanEdit(PermissionModule.CateringKitchen);

    [RelayCommand]
    private async Task LoadEventsAsync()
    {
        try
        {
            // Only events with status "Open" are fetched, from seven days before today to six
            // months after it.
            var list = await _api.GetEventsAsync(DateTime.Today.AddDays(-7), DateTime.Today.AddMonths(6), status: "Open");
            Events.Clear();
            foreach (var e in list) Events.Add(e);
            // Staff reach the kitchen from the event list's Kitchen button - land on that event.
            var want = OpenEventId ?? SelectedEvent?.Id;
            // Clearing the id makes the handoff one-shot. Setting null runs no lookup in the
            // setter.
            OpenEventId = null;
            // If the wanted id is absent, the first event dated today or later is used. If there
            // is none either, the selection becomes null.
            SelectedEvent = Events.FirstOrDefault(e => e.Id == want) ?? Events.FirstOrDefault(e => e.EventDate >= DateTime.Today);
            await LoadPurchaseListAsync(); // the book-only purchase-need report
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// A newly chosen event drops any guest override before its sheet is requested. A null
    /// selection leaves the previous sheet and rows in place.
    /// </summary>
    partial void OnSelectedEventChanged(CateringEventListItemDto? value)
    {
        if (value is not null)
        {
            GuestsOverride = null;
            _ = LoadSheetAsync();
        }
    }

    [RelayCommand]
    private async Task LoadSheetAsync()
    {
        if (SelectedEvent is null) return;
        try
        {
            // Sheet is replaced before Rows is rebuilt. If the call throws, the earlier sheet and
            // rows stay.
            Sheet = await _api.GetKitchenSheetAsync(SelectedEvent.Id, GuestsOverride);
            Rows.Clear();
            foreach (var l in Sheet.Lines) Rows.Add(new CateringKitchenRow(l));
            if (Sheet.Lines.Count == 0)
                StatusMessage = "The dishes of this event have no recipes yet - add them in Dishes & Recipes.";
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        if (SelectedEvent is null) return;
        if (!CanIssue)
        {
            StatusMessage = "You don't have permission to send ingredients to the kitchen.";
            return;
        }
        // Any nonzero SendNow is sent, negative values included. For example, rows with 2, 0 and
        // -1 yield two issue lines.
        var lines = Rows.Where(r => r.SendNow != 0)
            .Select(r => new CateringIssueLineDto(r.Line.ProductId, r.SendNow)).ToList();
        if (lines.Count == 0)
        {
            StatusMessage = "Enter the quantities to send to the kitchen.";
            return;
        }
        // IsBusy is reset in finally, so a failed issue does not leave the view stuck busy.
        IsBusy = true;
        try
        {
            // A session without a user id sends 0 as the user. The returned document value is
            // echoed in the status.
            var doc = await _api.IssueIngredientsAsync(SelectedEvent.Id, lines, _session.UserId ?? 0);
            StatusMessage = $"Sent to the kitchen - stock adjustment {doc}.";
            // The sheet reloads first and then the purchase list, so both reflect the stock just
            // issued.
            await LoadSheetAsync(); // what the kitchen still needs after this issue
            await LoadPurchaseListAsync(); // to-buy recomputed
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PrintSheetAsync()
    {
        if (SelectedEvent is null) return;
        try
        {
            // The shop details are awaited before rendering. The label words follow the chosen
            // print language.
            var file = await _api.RenderKitchenSheetAsync(SelectedEvent.Id, GuestsOverride, await CateringUi.ShopAsync(_print),
                PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf.Invoke(file, CateringUi.L("UI.CatKitchenSheet", "Kitchen sheet") + " " + SelectedEvent.EventNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the kitchen sheet: " + ex.Message; }
    }

    // ---- booking-based purchase need ----------------------------

    [RelayCommand]
    private async Task LoadPurchaseListAsync()
    {
        try
        {
            var list = await _api.GetPurchaseListAsync(FromDate, ToDate);
            PurchaseLines.Clear();
            foreach (var l in list) PurchaseLines.Add(l);
            // The total is the sum of ToBuyCost over the lines; an empty list gives 0.
            PurchaseTotal = list.Sum(r => r.ToBuyCost);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>Future booked events' need by category - shopping for several days at once.</summary>
    [RelayCommand]
    private async Task PrintPurchaseListAsync()
    {
        try
        {
            var file = await _api.RenderPurchaseListAsync(FromDate, ToDate, await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf.Invoke(file, CateringUi.L("UI.CatPurchaseList", "Purchase list"));
        }
        catch (Exception ex) { StatusMessage = "Could not show the purchase list: " + ex.Message; }
    }

    /// <summary>
    /// Each date change triggers its own reload, so changing both dates fires two requests.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => _ = LoadPurchaseListAsync();
    partial void OnToDateChanged(DateTime value) => _ = LoadPurchaseListAsync();
}

/// <summary>One pickable dish in the booking, with the shared "picked" flag.</summary>
public partial class CateringDishPick : ObservableObject
{
    /// <summary>
    /// The backing field is set directly, so construction raises no PropertyChanged for IsPicked.
    /// </summary>
    public CateringDishPick(CateringDishDto dish, bool picked)
    {
        Dish = dish;
        isPicked = picked;
    }

    public CateringDishDto Dish { get; }
    /// <summary>
    /// These read-through properties expose the dish's fields for binding without copying them.
    /// </summary>
    public string Name => Dish.Name;
    public string Category => Dish.Category;
    public decimal CostPerHead => Dish.CostPerHead;

    [ObservableProperty]
    private bool isPicked;
}
