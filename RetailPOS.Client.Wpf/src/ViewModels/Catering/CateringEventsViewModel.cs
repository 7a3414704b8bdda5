/*
 * Drives a catering bookings screen. It loads a filtered list of events through the catering API
 * client, and when a row is selected or an id is pushed in, it fetches the full event into
 * Current. IsOpen and every Can* flag derive from Current's status string, its invoice link and
 * the user's catering permissions, and all are re-notified whenever Current changes. Status moves,
 * guest saves and cancellation go through ApplyAsync, which takes the server's returned event,
 * reloads the list and refetches the event. Related screens are opened in a new navigation scope
 * and handed the event id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// The catering desk: a filterable list of bookings and the selected booking — status moves,
/// guests, the quotation and the cancel prompt.
/// </summary>
public partial class CateringEventsViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IA4InvoicePrintService? _print;
    private readonly IShellNavigationService? _nav;

    public CateringEventsViewModel(ICateringApiClient api, PermissionContext permissions,
        UserSessionService session, IA4InvoicePrintService? print = null, IShellNavigationService? nav = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _print = print;
        _nav = nav;
        // Assigning through the generated properties fires the change handlers, so each assignment
        // starts its own load. The version check in LoadAsync lets only the most recent load fill
        // the list.
        FromDate = DateTime.Today.AddDays(-7);
        ToDate = DateTime.Today.AddMonths(3);
        PrintLanguage = CateringUi.DefaultPrintLanguage;
        // The load is not awaited here. LoadAsync catches its own errors into StatusMessage.
        _ = LoadAsync();
    }

    // Status labels are shown through the Catering.Status.* keys in CateringUi.Statuses.
    public IReadOnlyList<CateringChoice> StatusFilters { get; } = new[]
    {
        new CateringChoice("Open", CateringUi.L("UI.CatOpenOnly", "Open")),
        new CateringChoice("All", CateringUi.L("UI.CatAll", "All")),
    }.Concat(CateringUi.Choices(CateringUi.Statuses, "Catering.Status.")).ToList();

    public ObservableCollection<CateringEventListItemDto> Events { get; } =
        new ObservableCollection<CateringEventListItemDto>();

    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    /// <summary>
    /// "Open" is the value of the first StatusFilters choice and is passed unchanged to
    /// GetEventsAsync.
    /// </summary>
    [ObservableProperty] private string _statusFilter = "Open";
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private CateringEventListItemDto? _selectedEvent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEvent), nameof(IsOpen), nameof(CanQuote),
        nameof(CanConfirm), nameof(CanStartPrep), nameof(CanComplete), nameof(CanReopen), nameof(CanCancel),
        nameof(CanEdit))]
    private CateringEventDto? _current;
    [ObservableProperty] private int? _confirmedGuests;
    [ObservableProperty] private int? _actualGuests;
    [ObservableProperty] private bool _isCancelOpen;
    [ObservableProperty] private string _cancelReason = string.Empty;
    [ObservableProperty] private decimal _cancellationCharge;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Holds an id pushed in from another screen until LoadAsync consumes it, so a load finishing
    /// later still reopens that event.
    /// </summary>
    private int? _openEventId;
    /// <summary>
    /// Bumped by each LoadAsync call and compared when its query returns.
    /// </summary>
    private int _loadVersion;

    public int? OpenEventId
    {
        get => _openEventId;
        set
        {
            _openEventId = value;
            // A null id only clears the stored value and does not touch Current.
            if (value is { } id) _ = OpenAsync(id);
        }
    }

    partial void OnFromDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnToDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnStatusFilterChanged(string value) => _ = LoadAsync();
    partial void OnSearchChanged(string value) => _ = LoadAsync();
    partial void OnSelectedEventChanged(CateringEventListItemDto? value)
    {
        // Deselecting leaves Current as it is, so the detail pane keeps the last event.
        if (value is not null) _ = OpenAsync(value.Id);
    }

    public bool HasEvent => Current is not null;
    /// <summary>
    /// An empty string when nothing is loaded makes every status comparison below false.
    /// </summary>
    private string S => Current?.Status ?? "";
    /// <summary>
    /// For example, "Completed" counts as open, while "Cancelled" or "Settled" do not.
    /// </summary>
    public bool IsOpen => Current is not null && S is not "Cancelled" and not "Settled";
    private bool CanEditRight => _permissions.CanEdit(PermissionModule.Catering);

    /// <summary>
    /// Locked once an invoice is raised.
    /// </summary>
    public bool CanEdit => IsOpen && Current!.SalesInvoiceId is null && CanEditRight;

    public bool CanQuote => S == "Inquiry" && CanEditRight;
    /// <summary>
    /// The is-pattern binds tighter than &amp;&amp;, so the status test and the permission are both
    /// required.
    /// </summary>
    public bool CanConfirm => S is "Inquiry" or "Quoted" && CanEditRight;
    public bool CanStartPrep => S == "Confirmed" && CanEditRight;
    public bool CanComplete => S is "Confirmed" or "InPreparation" && CanEditRight;
    /// <summary>
    /// Current! is only evaluated after the status matched, which already needs a non-null Current.
    /// </summary>
    public bool CanReopen => S == "Completed" && Current!.SalesInvoiceId is null && CanEditRight;
    public bool CanCancel => IsOpen && Current!.SalesInvoiceId is null
        && _permissions.CanDelete(PermissionModule.Catering);

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Example: loads 1 and 2 overlap. If load 1's rows arrive after load 2 started, then 1 !=
        // 2 and they are dropped.
        var version = ++_loadVersion;
        try
        {
            var rows = await _api.GetEventsAsync(FromDate, ToDate, StatusFilter, Search);
            if (version != _loadVersion) return;
            // A pending pushed-in id wins over the event already shown. Either one is reopened
            // after the refill to refresh its details.
            var openId = OpenEventId ?? Current?.Id;
            Events.Clear();
            foreach (var row in rows) Events.Add(row);
            if (openId is { } id)
            {
                // Cleared first so the pending id is used once; the setter does nothing for null.
                OpenEventId = null;
                await OpenAsync(id);
            }
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    public async Task OpenAsync(int id)
    {
        try
        {
            // The result may be null, hence the null-conditional reads. The guest boxes are reset
            // to server values and any open cancel prompt is closed.
            Current = await _api.GetEventAsync(id);
            ConfirmedGuests = Current?.ConfirmedGuests;
            ActualGuests = Current?.ActualGuests;
            IsCancelOpen = false;
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Runs a move, then reloads both the row and the queue.
    /// </summary>
    private async Task ApplyAsync(Func<Task<CateringEventDto>> action, string done)
    {
        if (Current == null) return;
        IsBusy = true;
        try
        {
            // The action's returned event becomes Current, and the guest boxes are synced to it.
            Current = await action();
            ConfirmedGuests = Current.ConfirmedGuests;
            ActualGuests = Current.ActualGuests;
            StatusMessage = done;
            // This reload skips the _loadVersion check. Any failure in the chain ends up as the
            // bare exception text, and IsBusy is cleared in finally.
            var id = Current.Id;
            var rows = await _api.GetEventsAsync(FromDate, ToDate, StatusFilter, Search);
            Events.Clear();
            foreach (var row in rows) Events.Add(row);
            Current = await _api.GetEventAsync(id);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A user id of 0 is sent when the session has none. The approve right travels with the request
    /// for the server to weigh.
    /// </summary>
    private Task SetStatus(string status, string done)
        => ApplyAsync(() => _api.SetStatusAsync(Current!.Id, status,
            _session.UserId ?? 0, _permissions.CanApprove(PermissionModule.Catering)), done);

    [RelayCommand] private Task MarkQuotedAsync() => SetStatus("Quoted", "Marked as quoted.");
    [RelayCommand] private Task ConfirmAsync() => SetStatus("Confirmed", "Booking confirmed.");
    [RelayCommand] private Task StartPrepAsync() => SetStatus("InPreparation", "Preparation started.");
    [RelayCommand] private Task CompleteAsync() => SetStatus("Completed", "Event marked as done.");
    /// <summary>
    /// Reopening moves a Completed event back to Confirmed.
    /// </summary>
    [RelayCommand] private Task ReopenAsync() => SetStatus("Confirmed", "Event opened again.");

    [RelayCommand] private Task SaveGuestsAsync() => ApplyAsync(
        () => _api.UpdateGuestsAsync(Current!.Id, ConfirmedGuests, ActualGuests), "Guest counts saved.");

    [RelayCommand]
    private void AskCancel()
    {
        // The reason and charge from an earlier attempt are wiped each time the prompt opens.
        CancelReason = string.Empty;
        CancellationCharge = 0;
        IsCancelOpen = true;
    }

    [RelayCommand]
    private void CloseCancel() => IsCancelOpen = false;

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        await ApplyAsync(() => _api.CancelEventAsync(Current!.Id, CancelReason, CancellationCharge,
            _session.UserId ?? 0, _session.OpenShiftSessionId), "Booking cancelled.");
        // ApplyAsync swallows failures, so the prompt stays open unless the refetched event really
        // is Cancelled.
        if (Current?.Status == "Cancelled") IsCancelOpen = false;
    }

    [RelayCommand]
    private void Edit()
    {
        if (Current == null || _nav == null) return;
        var wizard = _nav.CreateInNewScope<CateringBookingWizardViewModel>();
        // Not awaited, so the wizard fills in while it is already shown.
        wizard.LoadEventAsync(Current.Id);
        _nav.ShowViewModel(wizard, CateringUi.L("Nav.Cat.NewBooking", "New Booking"));
    }

    [RelayCommand]
    private void NewBooking()
    {
        if (_nav == null) return;
        _nav.ShowViewModel(_nav.CreateInNewScope<CateringBookingWizardViewModel>(),
            CateringUi.L("Nav.Cat.NewBooking", "New Booking"));
    }

    public IReadOnlyList<CateringChoice> PrintLanguages { get; } = CateringUi.PrintLanguages;
    /// <summary>
    /// The generator still exposes this as PrintLanguage. The constructor overrides "en" with
    /// CateringUi.DefaultPrintLanguage.
    /// </summary>
    [ObservableProperty] private string printLanguage = "en";

    [RelayCommand]
    private async Task PrintQuotationAsync()
    {
        if (Current == null) return;
        try
        {
            // Shop details come via the optional print service. The chosen language also selects
            // the wording passed to the renderer.
            var shop = await CateringUi.ShopAsync(_print);
            var file = await _api.RenderQuotationAsync(Current.Id, shop, PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf(file, CateringUi.L("UI.CatQuotation", "Quotation") + " " + Current.EventNo);

            // Sending the quotation is what moves a first contact to Quoted.
            if (Current.Status == "Inquiry") { await _api.MarkQuotedAsync(Current.Id); await OpenAsync(Current.Id); }
        }
        catch (Exception ex) { StatusMessage = "Could not show the quotation: " + ex.Message; }
    }

    [RelayCommand]
    private async Task WhatsAppQuotationAsync()
    {
        if (Current == null) return;
        // The contact phone is preferred; the customer phone is only the fallback.
        var phone = Current.ContactPhone ?? Current.CustomerPhone;
        if (string.IsNullOrWhiteSpace(phone)) { StatusMessage = "This client has no phone number."; return; }
        try
        {
            var shop = await CateringUi.ShopAsync(_print);
            var sent = await _api.SendQuotationAsync(Current.Id, phone, shop, PrintLanguage, CateringUi.Words(PrintLanguage));
            // A null reply means success; any other value is the reason text shown after "Not
            // sent: ". Only a success refetches the event.
            StatusMessage = sent == null ? "Quotation sent." : "Not sent: " + sent;
            if (sent == null) await OpenAsync(Current.Id);
        }
        catch (Exception ex) { StatusMessage = "Not sent: " + ex.Message; }
    }

    [RelayCommand] private void OpenBilling() => OpenScreen<CateringBillingViewModel>(
        "Nav.Cat.Billing", "Billing & Payments", (vm, id) => vm.OpenEventId = id);
    [RelayCommand] private void OpenResources() => OpenScreen<CateringResourcesViewModel>(
        "Nav.Cat.EventDay", "Event Day", (vm, id) => vm.OpenEventId = id);
    [RelayCommand] private void OpenKitchen() => OpenScreen<CateringKitchenViewModel>(
        "Nav.Cat.Kitchen", "Kitchen Sheet", (vm, id) => vm.OpenEventId = id);

    /// <summary>
    /// The open delegate hands the event id to the new screen, e.g. its OpenEventId, before the
    /// screen is shown. T is unconstrained, hence vm! when passing it on.
    /// </summary>
    public void OpenScreen<T>(string titleKey, string fallback, Action<T, int> open)
    {
        if (Current == null || _nav == null) return;
        var vm = _nav.CreateInNewScope<T>();
        open(vm, Current.Id);
        _nav.ShowViewModel(vm!, CateringUi.L(titleKey, fallback));
    }
}
