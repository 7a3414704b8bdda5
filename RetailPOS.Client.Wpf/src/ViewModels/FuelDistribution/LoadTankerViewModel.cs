/*
 * Drives the screen that records fuel bought at a depot and loaded into a tanker, sending it as
 * one load request. The constructor hooks every row added to Lines so that row edits refresh the
 * totals, then starts LoadAsync, which fills the pick lists and leaves at least one blank row. The
 * totals and capacity figures are computed on demand, and RaiseTotals re-announces them whenever a
 * row, the other charges or the tanker changes. SaveAsync checks the permission and the required
 * picks, then sends only the rows that have a product, along with the request key. After a
 * successful save it resets most of the sheet, renews the key and reloads the lists; the print
 * commands then work from the saved trip's purchase invoice.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// Load a tanker at a supplier depot — the purchase entry. The load is sent
/// with its purchase invoice details and opens a trip.
/// </summary>
public partial class LoadTankerViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    /// <summary>
    /// Optional print service; when it is null both print commands return without doing anything.
    /// </summary>
    private readonly IA4InvoicePrintService? _print;
    private readonly OptionalFieldsContext? _optionalFields;
    private readonly IAccountingApiClient? _accountingApi;
    /// <summary>Bank dropdown for the payment mode.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>
    /// One key per load attempt, sent with the load so a retry of the same
    /// attempt can be recognised. Fresh only after a successful load.
    /// </summary>
    private string _requestKey = Guid.NewGuid().ToString("N");

    public LoadTankerViewModel(
        IFuelDistributionApiClient api, PermissionContext permissions,
        UserSessionService session, IA4InvoicePrintService? print = null,
        OptionalFieldsContext? optionalFields = null,
        IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _api = api;
        _permissions = permissions;
        _session = session;
        _print = print;
        _optionalFields = optionalFields; // driver is optional when the field page says so

        // Each added row gets the totals handler and the last-rate lookup. Nothing is detached
        // here, so RemoveLine and SaveAsync detach the handler themselves before they take rows
        // out.
        Lines.CollectionChanged += (_, e) =>
        {
            // Clear raises a Reset with NewItems null, so the empty fallback lets the loop run
            // zero times instead of throwing.
            foreach (FuelLoadLineViewModel line in e.NewItems ?? Array.Empty<FuelLoadLineViewModel>())
            {
                line.PropertyChanged += OnLineChanged;
                line.LastRateLookup = LastRateAsync;
            }
            RaiseTotals();
        };
        // Not awaited; LoadAsync catches its own failures and reports them through StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<TankerDto> Tankers { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Depots { get; } = new();
    public ObservableCollection<FuelDriverOptionDto> Drivers { get; } = new();
    public ObservableCollection<FuelProductOptionDto> Products { get; } = new();
    public ObservableCollection<TankerCompartmentDto> Compartments { get; } = new();
    public ObservableCollection<FuelLoadLineViewModel> Lines { get; } = new();
    /// <summary>
    /// The chosen string goes to BankChoice.SetMode and BankChoice.IdFor, and it is sent with the
    /// load as is.
    /// </summary>
    public IReadOnlyList<string> PaymentModes { get; } = ["Credit", "Bank", "Cash", "Cheque"];

    [ObservableProperty] private TankerDto? tanker;
    [ObservableProperty] private FuelPartyOptionDto? depot;
    [ObservableProperty] private FuelDriverOptionDto? driver;
    [ObservableProperty] private FuelDriverOptionDto? assistant;
    [ObservableProperty] private string? supplierInvoiceNo;
    [ObservableProperty] private string? depotOrderNo;
    [ObservableProperty] private DateTime loadedAt = DateTime.Now;
    [ObservableProperty] private string? plannedStations;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private decimal otherCharges;
    [ObservableProperty] private decimal amountPaid;
    [ObservableProperty] private string paymentMode = "Credit";
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private FuelTripDetailDto? lastTrip;

    /// <summary>Liters loaded over all lines.</summary>
    public decimal TotalLiters => Lines.Sum(l => l.QuantityLiters);

    /// <summary>Invoice total — what the supplier is owed.</summary>
    public decimal TotalAmount => Lines.Sum(l => l.Amount) + OtherCharges;

    /// <summary>The tanker's combined capacity — the load shouldn't exceed it.</summary>
    public decimal Capacity => Tanker?.CapacityLiters ?? 0;

    /// <summary>Capacity left after this load.</summary>
    public decimal SpareCapacity => Capacity - TotalLiters;

    /// <summary>True when the load is past the tanker's capacity.</summary>
    public bool OverCapacity => Tanker is not null && TotalLiters > Capacity;

    /// <summary>
    /// Compartments doesn't raise this itself, so OnTankerChanged raises it after rebuilding the
    /// list.
    /// </summary>
    public bool HasCompartments => Compartments.Count > 0;

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => RaiseTotals();

    /// <summary>
    /// The computed totals have no backing fields, so every path that can change them must call
    /// this. Capacity isn't included here and is raised only when the tanker changes.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(TotalLiters));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(SpareCapacity));
        OnPropertyChanged(nameof(OverCapacity));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Tankers that are already on a trip or under maintenance are left out of the choice.
            Fill(Tankers, (await _api.GetTankersAsync()).Where(t => t.ActiveTripId is null && t.Status != "UnderMaintenance"));
            Fill(Depots, await _api.GetDepotsAsync());
            Fill(Drivers, await _api.GetDriversAsync());
            Fill(Products, await _api.GetFuelProductsAsync());
            if (_accountingApi is not null)
            {
                await BankChoice.LoadAsync(_accountingApi);
                // Applies the current mode once the bank list has loaded, so the bank dropdown
                // matches a mode that was picked earlier.
                BankChoice.SetMode(PaymentMode);
            }
            // After a save Lines is empty, so a reload brings back one blank row; on a plain
            // reload the existing rows are kept.
            if (Lines.Count == 0) Lines.Add(new FuelLoadLineViewModel());
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Refills the same collection instance rather than replacing it, so the bound lists stay
    /// attached.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items) target.Add(item);
    }

    [RelayCommand]
    private void AddLine() => Lines.Add(new FuelLoadLineViewModel());

    [RelayCommand]
    private void ClearDriver() => Driver = null;

    [RelayCommand]
    private void ClearAssistant() => Assistant = null;

    /// <summary>
    /// Returns null when no depot is picked or the lookup throws, so a failed rate lookup leaves
    /// the row without a suggested rate instead of an error.
    /// </summary>
    private async Task<decimal?> LastRateAsync(int productId)
    {
        if (Depot is null) return null;
        try { return await _api.GetLastPurchaseRateAsync(Depot.Id, productId); }
        catch { return null; }
    }

    /// <summary>
    /// One-click row fill: the unloaded space in the row's compartment, or
    /// what's left of the whole tanker when the row has no compartment.
    /// </summary>
    [RelayCommand]
    private void FillLine(FuelLoadLineViewModel? line)
    {
        // Example: a 5000 L compartment where other rows already put 3200 L sets this row to 1800
        // L. If the other rows already exceed the capacity, Math.Max gives 0 rather than a
        // negative amount.
        if (line is null || Tanker is null) return;

        if (line.Compartment is { } compartment)
        {
            decimal loaded = Lines.Where(l => l != line && l.Compartment?.Id == compartment.Id)
                                  .Sum(l => l.QuantityLiters);
            line.QuantityLiters = Math.Max(0, compartment.CapacityLiters - loaded);
            return;
        }

        // Without a compartment, every other row counts against the whole tanker, whichever
        // compartment it uses. For example, 12000 L capacity with 9000 L on other rows gives 3000
        // L.
        decimal anyLoaded = Lines.Where(l => l != line).Sum(l => l.QuantityLiters);
        line.QuantityLiters = Math.Max(0, Capacity - anyLoaded);
    }

    [RelayCommand]
    private async Task PrintPurchaseInvoiceAsync()
    {
        // LastTrip is set only by a successful save, so there is nothing to print before that.
        if (LastTrip is null || _print is null) return;
        try { await _print.ShowPurchaseInvoiceAsync(LastTrip.PurchaseInvoiceId); }
        catch (Exception ex) { StatusMessage = "Could not print: " + ex.Message; }
    }

    [RelayCommand]
    private async Task PrintGoodsReceivedNoteAsync()
    {
        if (LastTrip is null || _print is null) return;
        try { await _print.ShowGoodsReceivedNoteAsync(LastTrip.PurchaseInvoiceId); }
        catch (Exception ex) { StatusMessage = "Could not print: " + ex.Message; }
    }

    [RelayCommand]
    private void RemoveLine(FuelLoadLineViewModel? line)
    {
        if (line is null) return;
        // The CollectionChanged handler only attaches, so the handler is detached here to stop a
        // removed row from still refreshing the totals.
        line.PropertyChanged -= OnLineChanged;
        Lines.Remove(line);
        RaiseTotals();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The permission is checked before any lookup or validation.
        if (!_permissions.CanAdd(PermissionModule.TankerAssignment))
        {
            StatusMessage = "You don't have permission to load tankers.";
            return;
        }

        // The driver counts as optional only when the optional-fields context exists and reports
        // "FuelTrip.Driver" as optional. The message below drops the driver to match.
        bool driverOptional = _optionalFields is not null
            && await _optionalFields.IsOptionalAsync("FuelTrip.Driver");
        if (Tanker is null || Depot is null || (Driver is null && !driverOptional))
        {
            StatusMessage = driverOptional
                ? "Choose the tanker and the depot."
                : "Choose the tanker, the depot and the driver.";
            return;
        }

        // Rows with no product are empty placeholder rows and are skipped.
        List<FuelLoadLineViewModel> filled = Lines.Where(l => l.Product is not null).ToList();
        // A sheet whose only row is the blank placeholder stops here.
        if (filled.Count == 0)
        {
            StatusMessage = "Add at least one product to load.";
            return;
        }
        IsBusy = true;
        try
        {
            // The same key goes with every retry until one succeeds. Driver, assistant and a row's
            // compartment may each be null; the bank id is looked up for the chosen payment mode.
            FuelTripDetailDto result = await _api.LoadTankerAsync(new LoadTankerDto(
                _requestKey,
                Tanker.Id, Driver?.Id, Assistant?.Id, Depot.Id,
                SupplierInvoiceNo, DepotOrderNo, LoadedAt, PlannedStations, Notes,
                filled.Select(l => new FuelLoadLineInputDto(
                    l.Product!.Id, l.Compartment?.Id,
                    l.QuantityLiters, l.PurchaseRate, l.DiscountPct, l.TaxPct)).ToList(),
                OtherCharges, AmountPaid, PaymentMode, _session.TerminalId,
                BankChoice.IdFor(PaymentMode)));

            // Setting this makes the print commands available for the trip just saved.
            LastTrip = result;
            StatusMessage = $"Trip {result.TripNo} saved with purchase invoice {result.PurchaseInvoiceNo}.";

            // Fresh sheet for the next tanker; the depot stays (same day's deliveries).
            _requestKey = Guid.NewGuid().ToString("N");
            // Depot, driver, assistant, payment mode and load time keep their values for the next
            // tanker.
            Notes = PlannedStations = DepotOrderNo = SupplierInvoiceNo = null;
            AmountPaid = OtherCharges = 0;
            // Goes through OnTankerChanged with null, which clears the compartments and the rows'
            // compartment picks but leaves the crew as it is.
            Tanker = null;
            // Clear sends a Reset with no old items, so handlers must be detached before it.
            foreach (FuelLoadLineViewModel line in Lines) line.PropertyChanged -= OnLineChanged;
            Lines.Clear();
            // Re-fetches the lists and adds a new blank row because Lines is now empty. LoadAsync
            // also resets IsBusy in its own finally.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // Picking a tanker rebuilds the compartment list; other charges change
    // the invoice total.
    partial void OnTankerChanged(TankerDto? value)
    {
        // Rebuilds the compartment choices from the newly picked tanker, or leaves them empty when
        // it is cleared.
        Compartments.Clear();
        foreach (TankerCompartmentDto c in value?.Compartments ?? Array.Empty<TankerCompartmentDto>())
            Compartments.Add(c);
        // Rows drop compartments picked for the previous tanker.
        foreach (FuelLoadLineViewModel line in Lines) line.Compartment = null;
        // Crew names auto-fill from the tanker's default driver and assistant.
        if (value?.DriverEmployeeId is { } driverId)
            Driver = Drivers.FirstOrDefault(x => x.Id == driverId);
        // Crew is filled only when the tanker has a default. If that id isn't in Drivers,
        // FirstOrDefault clears the current pick.
        if (value?.AssistantEmployeeId is { } assistantId)
            Assistant = Drivers.FirstOrDefault(x => x.Id == assistantId);
        // Capacity reads the tanker, so it is raised here along with the totals that depend on it.
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(HasCompartments));
        RaiseTotals();
    }
    /// <summary>
    /// Other charges feed TotalAmount, so they need the same refresh as a row edit.
    /// </summary>
    partial void OnOtherChargesChanged(decimal value) => RaiseTotals();
    /// <summary>
    /// Switching the payment mode switches the bank dropdown to match.
    /// </summary>
    partial void OnPaymentModeChanged(string value) => BankChoice.SetMode(value);
}
