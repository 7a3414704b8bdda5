/*
 * Runs a five-step catering booking form for the desk. Each input is an observable property, and
 * its change handler calls the catering API client to search clients, check how busy the chosen
 * day is, or reprice the booking. A private _loading flag keeps those handlers quiet while
 * NewBooking or LoadEventAsync assigns many fields at once, so they do not fire once per field.
 * Navigation validates steps in order through CheckStepAsync. SaveAsync sends the whole form,
 * built by Dto, and then makes printing or sending the quotation possible. LoadEventAsync refills
 * every field from a saved event and jumps to the summary.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// The catering booking - the five-step wizard the restaurant's desk walks through.
///
/// <b>1 Client</b> - find/add. <b>2 Event</b> - day, slot, times, venue (or an outside address).
/// <b>3 Menu</b> - package + dishes. <b>4 Price</b> - pricing unit, rates, extra guests, discount.
/// <b>5 Summary</b> - confirm and print the quotation.
/// </summary>
public partial class CateringBookingWizardViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IA4InvoicePrintService? _print;
    private readonly RetailPOS.Client.Wpf.ViewModels.Shell.IShellNavigationService? _nav;

    public const int LastStep = 5;
    /// <summary>
    /// A 32-hex-digit key sent with every save through Dto. Only NewBooking replaces it, so
    /// repeated saves of the same form send the same key.
    /// </summary>
    private string _requestKey = System.Guid.NewGuid().ToString("N");

    public CateringBookingWizardViewModel(ICateringApiClient api, PermissionContext permissions,
        UserSessionService session, IA4InvoicePrintService? print = null,
        RetailPOS.Client.Wpf.ViewModels.Shell.IShellNavigationService? nav = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _print = print;
        _nav = nav;

        // This assignment runs OnEventDateChanged, so a day check starts while the lists below are
        // still loading.
        EventDate = System.DateTime.Today.AddDays(7);
        PrintLanguage = CateringUi.DefaultPrintLanguage;
        // Not awaited. LoadListsAsync catches its own failures and reports them in StatusMessage.
        _ = LoadListsAsync();
    }

    /// <summary>
    /// Runs from 1 to LastStep. The attribute raises change notifications for every per-step flag
    /// and both navigation flags, so the view follows a single assignment to Step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5), nameof(CanGoBack), nameof(CanGoNext))]
    private int step = 1;

    public System.Collections.Generic.IReadOnlyList<CateringChoice> EventTypes { get; } = CateringUi.EventTypes;
    public System.Collections.Generic.IReadOnlyList<CateringChoice> Slots { get; } = CateringUi.Choices(CateringUi.Slots, "Catering.Slot.");
    public System.Collections.Generic.IReadOnlyList<CateringChoice> Units { get; } = CateringUi.Choices(CateringUi.Units, "Catering.Unit.");
    public System.Collections.Generic.IReadOnlyList<CateringChoice> DishCategories { get; } = CateringUi.Choices(CateringUi.DishCategories, "Catering.DishCategory.");
    public System.Collections.Generic.IReadOnlyList<CateringChoice> PrintLanguages { get; } = CateringUi.PrintLanguages;

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;
    public bool IsStep5 => Step == 5;
    public bool CanGoBack => Step > 1;
    public bool CanGoNext => Step < LastStep;

    // --- step 1: client ---------------------------------------------------

    public ObservableCollection<CateringClientDto> ClientResults { get; } = [];

    /// <summary>
    /// Each change to this text starts a new, unawaited client search through
    /// OnClientSearchChanged.
    /// </summary>
    [ObservableProperty] private string clientSearch = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasClient))]
    private CateringClientDto? client;
    [ObservableProperty] private string newClientName = string.Empty;
    [ObservableProperty] private string newClientPhone = string.Empty;
    [ObservableProperty] private string? newClientAddress;

    public bool HasClient => Client is not null;

    partial void OnClientSearchChanged(string value) => _ = SearchClientsAsync();

    private async Task SearchClientsAsync()
    {
        try
        {
            // Keep the booking's own client even if the search has moved on - otherwise
            // opening a saved booking would reset to "walk-in" just by searching nothing.
            var keep = Client;
            // Clearing and refilling the results can drop the selected instance, so the client
            // captured in keep is matched again by Id below.
            var rows = await _api.SearchClientsAsync(ClientSearch);
            ClientResults.Clear();
            foreach (var c in rows) ClientResults.Add(c);

            if (keep is not null)
            {
                var same = ClientResults.FirstOrDefault(c => c.Id == keep.Id);
                // The selection is rebound to the fresh row with the same Id. If the new results
                // lack that client, Client keeps its old value.
                if (same is not null) Client = same;
            }
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task AddClientAsync()
    {
        // Adding a client is treated as part of booking, so it uses the booking module's add
        // permission.
        if (!_permissions.CanAdd(PermissionModule.CateringBooking))
        {
            StatusMessage = "You don't have permission to book events.";
            return;
        }

        try
        {
            var added = await _api.AddClientAsync(NewClientName, NewClientPhone, NewClientAddress);
            // Setting the search text already starts a search through its change handler. The
            // explicit await below makes sure the results are filled before the new client is
            // picked from them.
            ClientSearch = added.Phone ?? added.Name;
            await SearchClientsAsync();
            // If the fresh search does not return the new client, the DTO the server returned is
            // selected directly.
            Client = ClientResults.FirstOrDefault(c => c.Id == added.Id) ?? added;
            // The form is cleared only after a successful save. On failure the typed values stay
            // for another try.
            NewClientName = NewClientPhone = string.Empty;
            NewClientAddress = null;
            StatusMessage = "Client saved.";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    // --- step 2: the event ------------------------------------------------

    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string eventType = "Other";
    [ObservableProperty] private System.DateTime eventDate;
    [ObservableProperty] private string slot = "Dinner";
    [ObservableProperty] private string startTime = "20:00";
    [ObservableProperty] private string endTime = "00:00";

    /// <summary>Our own hall when picked; <c>null</c> when the event is held somewhere else.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsOutside))]
    private CateringVenueDto? venue;
    [ObservableProperty] private string? venueAddress;
    [ObservableProperty] private string? contactPerson;
    [ObservableProperty] private string? contactPhone;

    [ObservableProperty] private string? dayInfo;

    public ObservableCollection<CateringVenueDto> Venues { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    public bool IsOutside => Venue is null;

    partial void OnEventTypeChanged(string value) => SuggestTitle();
    partial void OnEventDateChanged(System.DateTime value) => _ = CheckDayAsync();

    partial void OnSlotChanged(string value)
    {
        // Slot names that do not parse as CateringSlot leave the times alone, as does any change
        // made during a load.
        if (_loading || !System.Enum.TryParse<CateringSlot>(value, out var slot)) return;
        var (from, hours) = CateringPricing.SlotHours(slot);
        StartTime = new System.TimeSpan(from, 0, 0).ToString(@"hh\:mm");
        // The end hour wraps past midnight. If SlotHours gave (20, 4), the start is "20:00" and
        // the end is (20 + 4) % 24 = 0, shown as "00:00".
        EndTime = new System.TimeSpan((from + hours) % 24, 0, 0).ToString(@"hh\:mm");
    }

    partial void OnClientChanged(CateringClientDto? value)
    {
        if (_loading || value is null) return;
        // A contact phone is filled in only when none has been typed, so switching clients never
        // overwrites a number entered by hand.
        if (string.IsNullOrWhiteSpace(ContactPhone)) ContactPhone = value.Phone;
        SuggestTitle();
    }

    private string _suggested = string.Empty;

    /// <summary>"Ali weds Sara - Barat". Only while the name is still ours to change.</summary>
    private void SuggestTitle()
    {
        if (_loading) return;
        // The suggestion is the client's name plus the localized event-type label. If no
        // translation exists, the raw EventType is used. With no client the suggestion is empty.
        var suggestion = Client is null ? "" : Client.Name + " - " + CateringUi.L("Catering.EventType." + EventType, EventType);
        // The title is replaced only while it is blank or still equals the previous suggestion.
        // Once the desk edits it, later client or event-type changes leave it alone, while
        // _suggested still tracks the newest suggestion.
        if (string.IsNullOrWhiteSpace(Title) || Title == _suggested) Title = suggestion;
        _suggested = suggestion;
    }

    partial void OnStartTimeChanged(string value) => _ = CheckDayAsync();
    partial void OnEndTimeChanged(string value) => _ = CheckDayAsync();
    /// <summary>
    /// Changing the venue, date or times rechecks the day, because the server's warnings depend on
    /// all of them.
    /// </summary>
    partial void OnVenueChanged(CateringVenueDto? value) => _ = CheckDayAsync();

    /// <summary>The desk types the location - no picker.</summary>
    [RelayCommand]
    private void OutsideVenue() => Venue = null;

    /// <summary>
    /// Accepts "9:30", "09:30" and "0930" in the invariant culture. The final check rejects any
    /// value of a full day or more.
    /// </summary>
    private static bool TryTime(string text, out System.TimeSpan time) =>
        System.TimeSpan.TryParseExact((text ?? "").Trim(), new[] { @"h\:mm", @"hh\:mm", "hhmm" },
                System.Globalization.CultureInfo.InvariantCulture, out time)
        && time < System.TimeSpan.FromDays(1);

    private (System.DateTime From, System.DateTime To) Times()
    {
        // A time that fails to parse leaves TimeSpan.Zero, meaning midnight. CheckStepAsync
        // rejects such text before a save.
        TryTime(StartTime, out var from);
        TryTime(EndTime, out var to);
        var start = EventDate.Date + from;
        var end = EventDate.Date + to;
        // A hall open 20:00 - 00:00 finishes past midnight.
        if (end <= start) end = end.AddDays(1);
        return (start, end);
    }

    [RelayCommand]
    private async Task CheckDayAsync()
    {
        if (_loading) return;
        try
        {
            var (from, to) = Times();
            // An unsaved booking sends null instead of 0 as its own id.
            var day = await _api.CheckDayAsync(EventDate, from, to, Venue?.Id, ExpectedGuests,
                EditingId == 0 ? null : EditingId);
            // The warning list is replaced wholesale on each successful check. A failed check
            // leaves the previous warnings showing.
            Warnings.Clear();
            foreach (var w in day.Warnings) Warnings.Add(w);

            // Only said when there is something to say - a quiet day says nothing.
            DayInfo = day.EventsThatDay == 0
                ? null
                : $"Already on this day: {day.EventsThatDay} event(s), {day.GuestsThatDay} guests.";
        }
        catch
        {
            // A busy hint - never block changing the day.
        }
    }

    // --- step 3: the menu -------------------------------------------------

    public ObservableCollection<CateringPackageDto> Packages { get; } = [];
    public ObservableCollection<CateringDishDto> AllDishes { get; } = [];
    public ObservableCollection<CateringMenuDishRow> MenuDishes { get; } = [];

    [ObservableProperty] private int expectedGuests = 100;
    [ObservableProperty] private int? confirmedGuests;
    [ObservableProperty] private int? actualGuests;
    [ObservableProperty] private CateringPackageDto? package;
    [ObservableProperty] private CateringDishDto? extraDishToAdd;
    [ObservableProperty] private string? quickDishName;
    /// <summary>
    /// The quick-add category starts as the single choice built from "Main".
    /// </summary>
    [ObservableProperty] private CateringChoice quickDishCategory = CateringUi.Choices(["Main"], "Catering.DishCategory.")[0];
    [ObservableProperty] private decimal quickDishPricePerHead;
    [ObservableProperty] private CateringMenuDishRow? selectedMenuDish;
    [ObservableProperty] private string? kitchenNotes;

    /// <summary>
    /// The guest count feeds both the day check and the price, so both are refreshed.
    /// </summary>
    partial void OnExpectedGuestsChanged(int value) { _ = CheckDayAsync(); Reprice(); }
    partial void OnConfirmedGuestsChanged(int? value) => Reprice();
    partial void OnActualGuestsChanged(int? value) => Reprice();

    partial void OnPackageChanged(CateringPackageDto? value)
    {
        // Skipped during a load, so reopening a saved booking keeps its stored dishes instead of
        // the package's current ones. Clearing the package changes nothing.
        if (_loading || value is null) return;

        // The package's own dishes replace the package part of the menu.
        foreach (var old in MenuDishes.Where(d => !d.IsExtra).ToList()) MenuDishes.Remove(old);
        // at keeps the package's dishes at the top of the menu in package order, with the
        // remaining rows after them.
        var at = 0;
        foreach (var pd in value.Dishes)
        {
            var dish = AllDishes.FirstOrDefault(d => d.Id == pd.DishId);
            // Package dishes missing from AllDishes are skipped. So are dishes already on the
            // menu, for example a dish earlier added as an extra.
            if (dish is null || MenuDishes.Any(m => m.Dish.Id == dish.Id)) continue;
            // Package dishes carry a per-head price of 0, because their cost is inside the
            // package's own rate.
            MenuDishes.Insert(at++, Row(dish, extra: false, price: 0m));
        }

        // Setting PricingUnit first runs OnPricingUnitChanged, which may pick a default
        // persons-per-unit. The next line then overwrites that with the package's own value. Each
        // assignment reprices, and the final Reprice covers the status change too.
        PricingUnit = value.PricingUnit;
        PersonsPerUnit = value.PersonsPerUnit;
        UnitPrice = value.Price;
        ExtraGuestRate = CateringPricing.DefaultExtraGuestRate(System.Enum.Parse<CateringPricingUnit>(value.PricingUnit), value.PersonsPerUnit, value.Price);

        // A guest count below the package minimum only warns. It does not stop the package being
        // chosen.
        if (value.MinGuests > 0 && ExpectedGuests < value.MinGuests)
            StatusMessage = $"This package is for at least {value.MinGuests} guests.";

        Reprice();
    }

    private CateringMenuDishRow Row(CateringDishDto dish, bool extra, decimal price)
    {
        var row = new CateringMenuDishRow(dish, extra, price);
        // Any property change on a row reprices the booking, so per-row edits show in the total
        // straight away.
        row.PropertyChanged += (_, _) => Reprice();
        return row;
    }

    [RelayCommand]
    private void AddExtraDish()
    {
        if (ExtraDishToAdd is null) { StatusMessage = "Choose the dish to add."; return; }
        // A dish is never listed twice on the menu. The check compares dish Ids across package and
        // extra rows alike.
        if (MenuDishes.Any(d => d.Dish.Id == ExtraDishToAdd.Id)) { StatusMessage = "This dish is already on the menu."; return; }

        // With a package chosen, an added dish is an extra at its own per-head rate;
        // without one it is simply part of the menu.
        var onPackage = Package is not null;
        // With a package, the dish is an extra at its own ExtraPricePerHead. Without a package it
        // joins the menu at 0, the same as package dishes.
        MenuDishes.Add(Row(ExtraDishToAdd, extra: onPackage, price: onPackage ? ExtraDishToAdd.ExtraPricePerHead : 0));
        ExtraDishToAdd = null;
        StatusMessage = null;
        Reprice();
    }

    [RelayCommand]
    private async Task QuickAddDishAsync()
    {
        var name = QuickDishName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusMessage = "Type the new dish's name.";
            return;
        }
        if (!_permissions.CanAdd(PermissionModule.CateringDish))
        {
            StatusMessage = "You don't have permission to add dishes.";
            return;
        }
        if (QuickDishPricePerHead < 0)
        {
            StatusMessage = "A price cannot be negative.";
            return;
        }

        // Reuse an identically-named dish rather than minting a duplicate.
        var dish = AllDishes.FirstOrDefault(d => string.Equals(d.Name, name, System.StringComparison.OrdinalIgnoreCase));
        try
        {
            if (dish is null)
            {
                // A new dish is saved with Id 0, no code, an empty local name, the chosen category
                // and a 100-guest recipe base. The typed price becomes the dish's
                // ExtraPricePerHead.
                var newId = await _api.SaveDishAsync(new UpsertCateringDishDto(
                    Id: 0,
                    Code: null,
                    Name: name,
                    NameLocal: string.Empty,
                    Category: QuickDishCategory?.Value ?? "Main",
                    RecipeForGuests: 100,
                    ExtraPricePerHead: QuickDishPricePerHead,
                    IsLiveStation: false,
                    Notes: null,
                    IsActive: true,
                    Ingredients: []));

                // The whole dish list is reloaded, and the new dish is then found by the id the
                // save returned.
                AllDishes.Clear();
                foreach (var d in await _api.GetDishesAsync())
                    AllDishes.Add(d);

                dish = AllDishes.FirstOrDefault(d => d.Id == newId);
                if (dish is null)
                {
                    StatusMessage = "The dish was saved but could not be found - add it from the list.";
                    return;
                }
            }

            // The dish is added through AddExtraDish, so the duplicate check and the extra/price
            // rules are the same as for a dish picked from the list.
            ExtraDishToAdd = dish;
            AddExtraDish();
            // AddExtraDish skips a dish that's already on the menu and clears nothing
            // back to me - only clear the name once the dish actually made it onto the
            // menu, so a failed/duplicate add doesn't silently lose what was typed.
            if (MenuDishes.Any(d => d.Dish.Id == dish.Id))
            {
                QuickDishName = null;
                QuickDishPricePerHead = 0;
                StatusMessage = dish.Name + " added. Its recipe (ingredients) can be filled in later under Dishes & Recipes.";
            }
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not add the dish: " + ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveDish()
    {
        // Does nothing when no row is selected. Removing a package dish does not clear Package.
        if (SelectedMenuDish is null) return;
        MenuDishes.Remove(SelectedMenuDish);
        Reprice();
    }

    // --- step 4: the price ------------------------------------------------

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowsPersons))]
    private string pricingUnit = "PerHead";
    [ObservableProperty] private int personsPerUnit = 1;
    [ObservableProperty] private decimal unitPrice;
    [ObservableProperty] private decimal extraGuestRate;
    [ObservableProperty] private decimal discountAmount;
    [ObservableProperty] private string? notes;

    /// <summary>"Persons per thaal" only - per head is one person a unit by definition.</summary>
    public bool ShowsPersons => PricingUnit is "PerThaal" or "PerDeg";

    partial void OnPricingUnitChanged(string value)
    {
        if (_loading) return;

        // A new unit brings a denomination's own default for persons-per-unit.
        if (value == "PerThaal" && PersonsPerUnit <= 1) PersonsPerUnit = _settings?.DefaultPersonsPerThaal ?? 4;
        else if (value == "PerDeg" && PersonsPerUnit <= 1) PersonsPerUnit = _settings?.DefaultPersonsPerDeg ?? 50;
        else if (value is "PerHead" or "Fixed") PersonsPerUnit = 1;

        Reprice();
    }

    partial void OnPersonsPerUnitChanged(int value) => Reprice();
    partial void OnUnitPriceChanged(decimal value) => Reprice();
    partial void OnExtraGuestRateChanged(decimal value) => Reprice();
    partial void OnDiscountAmountChanged(decimal value) => Reprice();

    /// <summary>
    /// The server's price for the current form. It is null after a pricing failure or a reset, so a
    /// stale total is never shown.
    /// </summary>
    [ObservableProperty] private CateringPriceDto? price;

    /// <summary>
    /// Filled by LoadListsAsync. LoadEventAsync treats null here as "lists not loaded yet".
    /// </summary>
    private CateringSettingsDto? _settings;

    /// <summary>Set while a booking is being loaded or reset, so the change handlers stay quiet.</summary>
    private bool _loading;

    /// <summary>
    /// Builds the complete save and price request from the form. With no client the customer id is
    /// 0. Start and end come from Times, so overnight events carry the next day's end. The rows are
    /// sent in menu order with their extra flags and per-head prices.
    /// </summary>
    private SaveCateringEventDto Dto() => new(
        Id: EditingId, RequestKey: _requestKey,
        CustomerId: Client?.Id ?? 0,
        Title: Title, EventType: EventType, EventDate: EventDate, Slot: Slot,
        StartTime: Times().From, EndTime: Times().To,
        VenueId: Venue?.Id, VenueAddress: VenueAddress, ContactPerson: ContactPerson, ContactPhone: ContactPhone,
        ExpectedGuests: ExpectedGuests, ConfirmedGuests: ConfirmedGuests, ActualGuests: ActualGuests,
        PackageId: Package?.Id,
        PricingUnit: PricingUnit, PersonsPerUnit: PersonsPerUnit, UnitPrice: UnitPrice,
        ExtraGuestRate: ExtraGuestRate, DiscountAmount: DiscountAmount,
        Notes: Notes, KitchenNotes: KitchenNotes,
        Dishes: MenuDishes.Select(d => new CateringEventDishInputDto(d.Dish.Id, d.IsExtra, d.PricePerHead)).ToList());

    /// <summary>
    /// Prices synchronously on every change outside a load. Any exception clears Price instead of
    /// leaving the old figure.
    /// </summary>
    private void Reprice()
    {
        if (_loading) return;
        try { Price = _api.PriceEvent(Dto()); }
        catch { Price = null; }
    }

    // --- step 5: the booking ----------------------------------------------

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSaved))]
    private CateringEventDto? saved;
    [ObservableProperty] private string? editingNo;
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>Whether the booking has been saved.</summary>
    public bool IsSaved => Saved is not null;

    [ObservableProperty] private string printLanguage = "en";

    /// <summary>
    /// A booking without an id needs add permission. After the first save sets EditingId, later
    /// checks need edit permission instead.
    /// </summary>
    public bool CanSave => EditingId == 0
        ? _permissions.CanAdd(PermissionModule.CateringBooking)
        : _permissions.CanEdit(PermissionModule.CateringBooking);

    /// <summary>
    /// Either print or view permission on bookings is enough.
    /// </summary>
    public bool CanPrint => _permissions.CanPrint(PermissionModule.CateringBooking) || _permissions.CanView(PermissionModule.CateringBooking);

    // --- lists ------------------------------------------------------------

    private async Task LoadListsAsync()
    {
        try
        {
            // Settings load first so the unit defaults in OnPricingUnitChanged can use them.
            // Venues, packages and dishes follow, and the client search runs last with whatever
            // text is current.
            _settings = await _api.GetSettingsAsync();

            Venues.Clear();
            foreach (var v in await _api.GetVenuesAsync()) Venues.Add(v);

            Packages.Clear();
            foreach (var p in await _api.GetPackagesAsync()) Packages.Add(p);

            AllDishes.Clear();
            foreach (var d in await _api.GetDishesAsync()) AllDishes.Add(d);

            await SearchClientsAsync();

            // Our own hall is the default answer - most owners never let one cater
            // anywhere else. Only on a new booking.
            var ownHall = Venues.FirstOrDefault(v => v.IsOwnHall);
            // The own hall is preselected only while no saved booking is open, so a booking held
            // elsewhere keeps its outside address.
            if (ownHall is not null && EditingId == 0) Venue = ownHall;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    // --- navigation -------------------------------------------------------

    [RelayCommand]
    private async Task NextAsync()
    {
        // Only the current step is validated before moving one step forward.
        var problem = await CheckStepAsync(Step);
        if (problem is not null) { StatusMessage = problem; return; }
        StatusMessage = null;

        if (Step < LastStep) Step++;
        // Entering step 2 refreshes the day's warnings. Entering step 4 or 5 reprices with the
        // latest menu and guests.
        if (Step == 2) await CheckDayAsync();
        if (Step >= 4) Reprice();
    }

    [RelayCommand]
    private void Back()
    {
        StatusMessage = null;
        if (Step > 1) Step--;
    }

    [RelayCommand]
    private async Task GoToStepAsync(string? target)
    {
        // The target arrives as text from the command parameter. Anything that is not a step
        // number from 1 to LastStep is ignored.
        if (!int.TryParse(target, out var n) || n < 1 || n > LastStep) return;

        // Every step being skipped forward is validated in turn. Example: going from step 1 to
        // step 4 checks steps 1, 2 and 3 and stops on the first failure. Going backward checks
        // nothing.
        for (var s = Step; s < n; s++)
        {
            var problem = await CheckStepAsync(s);
            if (problem is not null) { StatusMessage = problem; Step = s; return; }
        }

        StatusMessage = null;
        Step = n;
        if (Step >= 4) Reprice();
    }

    /// <summary>
    /// The result is synchronous and wrapped in a Task. The first matching arm wins, so on step 2 a
    /// missing title is reported before a missing venue, and a missing venue before bad times.
    /// </summary>
    private Task<string?> CheckStepAsync(int s) =>
        Task.FromResult<string?>(s switch
        {
            1 when Client is null => "Choose the client, or add a new one.",
            2 when string.IsNullOrWhiteSpace(Title) => "Enter a name for the event (e.g. \"Ali weds Sara - Barat\").",
            2 when Venue is null && string.IsNullOrWhiteSpace(VenueAddress) => "Choose a venue or type the address of the outside venue.",
            2 when !TryTime(StartTime, out _) || !TryTime(EndTime, out _) => "Type the times as hours:minutes, e.g. 20:00.",
            3 when ExpectedGuests < 1 => "Enter the number of guests.",
            3 when Package is null && MenuDishes.Count == 0 => "Choose a menu package or add the dishes.",
            _ => null
        });

    // --- save and print ---------------------------------------------------

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Uses CanSave, so the permission needed depends on whether this is a new booking or an
        // edit.
        if (!CanSave) { StatusMessage = "You don't have permission to book events."; return; }

        // Whatever the step left incomplete, back to it.
        for (var s = 1; s < LastStep; s++)
        {
            var problem = await CheckStepAsync(s);
            if (problem is not null) { StatusMessage = problem; Step = s; return; }
        }

        IsBusy = true;
        try
        {
            // A missing session user is sent as user 0.
            var booking = await _api.SaveEventAsync(Dto(), _session.UserId ?? 0);
            Saved = booking;
            // Keeping the saved id means later saves send it back and CanSave then asks for edit
            // permission.
            EditingId = Saved.Id;
            EditingNo = Saved.EventNo;
            StatusMessage = EditingNo is null ? "Booking saved." : "Booking saved - " + Saved.EventNo + ".";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintQuotationAsync()
    {
        if (Saved is null) { StatusMessage = "Save the booking first."; return; }
        try
        {
            // The quotation is rendered on the server with shop details, language and wording, and
            // the resulting PDF is shown.
            var file = await _api.RenderQuotationAsync(Saved.Id, await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf(file, CateringUi.L("UI.CatQuotation", "Quotation") + " " + Saved.EventNo);
            // The quotation is the document the client agrees to.
            await _api.MarkQuotedAsync(Saved.Id);
        }
        catch (System.Exception ex) { StatusMessage = "Could not show the quotation: " + ex.Message; }
    }

    [RelayCommand]
    private async Task WhatsAppQuotationAsync()
    {
        if (Saved is null) { StatusMessage = "Save the booking first."; return; }
        // The event's contact phone is used first, and the client's phone only when no contact
        // phone is set.
        var phone = ContactPhone ?? Client?.Phone;
        if (string.IsNullOrWhiteSpace(phone)) { StatusMessage = "This client has no phone number."; return; }

        try
        {
            var error = await _api.SendQuotationAsync(Saved.Id, phone, await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            // A null error from the API means the send succeeded. Otherwise the returned text is
            // shown.
            StatusMessage = error is null ? "Quotation sent." : "Not sent: " + error;
        }
        catch (System.Exception ex) { StatusMessage = "Not sent: " + ex.Message; }
    }

    [RelayCommand]
    private void NewBooking()
    {
        // Handlers stay silent during the reset, so none of these assignments searches, suggests,
        // checks the day or reprices.
        _loading = true;
        try
        {
            Saved = null;
            EditingId = 0;
            EditingNo = null;
            // A new request key makes the next save a separate booking from the one just saved.
            _requestKey = System.Guid.NewGuid().ToString("N");

            Client = null;
            Title = _suggested = string.Empty;
            EventType = "Other";
            EventDate = System.DateTime.Today.AddDays(7);
            Slot = "Dinner";
            StartTime = "20:00";
            EndTime = "00:00";
            // The own hall is the default again, as in LoadListsAsync.
            Venue = Venues.FirstOrDefault(v => v.IsOwnHall);
            VenueAddress = ContactPerson = ContactPhone = KitchenNotes = Notes = null;

            ExpectedGuests = 100;
            ConfirmedGuests = ActualGuests = null;
            Package = null;
            MenuDishes.Clear();

            PricingUnit = "PerHead";
            PersonsPerUnit = 1;
            UnitPrice = ExtraGuestRate = DiscountAmount = 0;

            Warnings.Clear();
            DayInfo = null;
        }
        finally { _loading = false; }

        // Price is cleared by hand because Reprice was suppressed while the fields were reset.
        Price = null;
        Step = 1;
        StatusMessage = null;
    }

    /// <summary>
    /// Opens the events list, on the saved booking when there is one.
    /// </summary>
    [RelayCommand]
    private void OpenEvents()
    {
        // Without a navigation service this command does nothing.
        if (_nav is null) return;
        var events = _nav.CreateInNewScope<CateringEventsViewModel>();
        if (Saved is not null) events.OpenEventId = Saved.Id;
        _nav.ShowViewModel(events, CateringUi.L("Nav.Cat.Events", "Events"));
    }

    /// <summary>
    /// Reopen a saved booking with all its details.
    /// </summary>
    public async Task LoadEventAsync(int eventId)
    {
        try
        {
            // The lists must be present first so the venue, package and dish lookups below can
            // resolve.
            if (_settings is null) await LoadListsAsync();
            var e = await _api.GetEventAsync(eventId);
            if (e is null) { StatusMessage = "Event not found."; return; }

            // From here on, every assignment is made with the handlers silenced, so the saved
            // values are not overwritten by suggestions, slot times, package dishes or unit
            // defaults.
            _loading = true;
            try
            {
                EditingId = e.Id;
                EditingNo = e.EventNo;

                // The client is found by phone, or by name when there is no phone. If that fails,
                // a minimal client is built from the event's own fields.
                var phone = await _api.SearchClientsAsync(e.CustomerPhone ?? e.CustomerName);
                Client = phone.FirstOrDefault(c => c.Id == e.CustomerId)
                         ?? new CateringClientDto(e.CustomerId, "", e.CustomerName, e.CustomerPhone, null, 0);
                // The client is added at the top of the results when missing, so the selection has
                // a matching entry.
                if (ClientResults.All(c => c.Id != Client.Id)) ClientResults.Insert(0, Client);

                Title = _suggested = e.Title;
                EventType = e.EventType;
                EventDate = e.EventDate;
                Slot = e.Slot;
                StartTime = e.StartTime.ToString("HH:mm");
                EndTime = e.EndTime.ToString("HH:mm");
                // A venue id that is not in Venues yields null, so the event is shown as outside
                // at its stored address.
                Venue = Venues.FirstOrDefault(v => v.Id == e.VenueId);
                VenueAddress = e.VenueAddress;
                ContactPerson = e.ContactPerson;
                ContactPhone = e.ContactPhone;

                ExpectedGuests = e.ExpectedGuests;
                ConfirmedGuests = e.ConfirmedGuests;
                ActualGuests = e.ActualGuests;
                Package = Packages.FirstOrDefault(p => p.Id == e.PackageId);

                MenuDishes.Clear();
                foreach (var d in e.Dishes)
                {
                    var dish = AllDishes.FirstOrDefault(x => x.Id == d.DishId);
                    // Dishes no longer in AllDishes are dropped from the menu.
                    if (dish is not null) MenuDishes.Add(Row(dish, d.IsExtra, d.PricePerHead));
                }

                PricingUnit = e.PricingUnit;
                PersonsPerUnit = e.PersonsPerUnit;
                UnitPrice = e.UnitPrice;
                ExtraGuestRate = e.ExtraGuestRate;
                DiscountAmount = e.DiscountAmount;
                Notes = e.Notes;
                KitchenNotes = e.KitchenNotes;

                Saved = e;
            }
            finally { _loading = false; }

            // After the flag is cleared, the booking opens on the summary, and pricing and the day
            // check run once for the whole loaded form.
            Step = LastStep;
            Reprice();
            await CheckDayAsync();
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    /// <summary>
    /// The day the calendar opened on - one public entry point, so the page never
    /// reaches in through an <c>[ObservableProperty]</c>'s private name.
    /// </summary>
    public void StartOn(System.DateTime day) => EventDate = day.Date;
}
