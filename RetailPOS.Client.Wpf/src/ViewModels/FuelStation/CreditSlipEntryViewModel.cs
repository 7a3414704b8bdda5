/*
 * Collects credit fuel slips for the terminal's open shift and posts them to the fuel service.
 * Rows reach the unsaved Entries list from the manual form or from photos of printed bubble
 * sheets. SaveAllAsync then records them one by one, removing each row as it saves, so a failure
 * leaves only the unsaved rows listed. A second list shows slips already saved, reloaded through
 * LoadSavedSlipsAsync. Any unsettled slip in it can be loaded back into the same form, where Add
 * becomes an update. Commands wrapped in OneAtATimeAsync share one gate, and the _loadingEdit,
 * _suppressAmountAutoUpdate and _amountManuallyEdited flags keep the change hooks from re-pricing
 * or overwriting values while the code fills the form itself.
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

// Credit slip entry - the operator reads the paper credit slip and types
// vehicle/fuel/liters directly, or reads them from photos of filled bubble
// sheets. Rows are saved one at a time, so a bad row is clearly identified
// instead of failing a whole run.
public partial class CreditSlipEntryViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly IProductApiClient _productApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IReceiptPrinter _receiptPrinter;
    /// <summary>
    /// Rows per printed bubble-sheet page. The sheet layout and the photo read-back both divide by
    /// it. For example, 12 rows print as 4 pages, and every uploaded photo is taken to hold exactly
    /// this many rows.
    /// </summary>
    private const int RowsPerPage = 3;
    /// <summary>
    /// Optional. When null, the photo, signature and odometer/coupon extras are skipped.
    /// </summary>
    private readonly IPumpRoutineApiClient? _routine;
    private readonly FuelWorkflowModeContext _mode;
    /// <summary>
    /// Optional. When null, the price and credit-limit exceptions from save and update are not
    /// retried; they fail the call as they are.
    /// </summary>
    private readonly IManagerApprovalPrompt? _approval;
    // One backend call from this screen at a time - overlapping calls are
    // serialized through this gate.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Read live from the mode context. The weak subscription in the constructor raises this
    /// property's change notification.
    /// </summary>
    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    /// <summary>
    /// Unsaved rows waiting for Save All. Rows are added by manual Add or by a photo scan, and
    /// removed by RemoveEntry or as each one saves.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CreditSlipEntryRow> _entries = new();
    /// <summary>
    /// Holds only active vehicles and is replaced as a whole on each refresh. Every lookup of a
    /// typed or scanned vehicle searches only this list, so a vehicle created elsewhere can't be
    /// found until the list is refreshed.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CreditVehicleDto> _availableVehicles = new();
    /// <summary>
    /// Fuel options come first, one per product found among the tanks, followed by active general
    /// products whose ids aren't fuel ids.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CreditSlipProductOption> _availableProducts = new();

    /// <summary>
    /// Raw text from the vehicle box. Its change hook updates the preview and re-reads the price
    /// when the resolved customer changes.
    /// </summary>
    [ObservableProperty]
    private string _newEntryVehicleCodeText = string.Empty;
    // Shows what the typed code actually resolved to, live, so a cashier can
    // confirm they've got the right truck BEFORE pressing Add.
    [ObservableProperty]
    private string _resolvedVehiclePreview = string.Empty;

    [ObservableProperty]
    private string? _newEntrySlipNoText;
    /// <summary>
    /// A change re-reads the price, because an Emergency Transfer is priced at cost rather than at
    /// the customer's rate.
    /// </summary>
    [ObservableProperty]
    private bool _newEntryIsEmergencyTransfer;
    /// <summary>
    /// When this parses to a value above zero on Add, it overrides liters x unit price.
    /// </summary>
    [ObservableProperty]
    private string _newEntryAmountText = string.Empty;
    [ObservableProperty]
    private CreditSlipProductOption? _selectedNewEntryProduct;
    [ObservableProperty]
    private string _newEntryLitersText = string.Empty;
    /// <summary>
    /// Used only for the live amount preview. Add and Update read the price again rather than
    /// trusting this value.
    /// </summary>
    [ObservableProperty]
    private decimal _currentUnitPrice;
    // True once the cashier has typed their own amount for the CURRENT fuel
    // pick - reset every time the price is read again, so switching fuel
    // types always recomputes rather than keeping a stale amount.
    private bool _amountManuallyEdited;
    // Set while the code itself writes Amount, so that write doesn't count
    // as a manual edit.
    private bool _suppressAmountAutoUpdate;
    /// <summary>
    /// Defaults to today when the screen is built. Add rejects any date after today.
    /// </summary>
    [ObservableProperty]
    private DateTime _slipDate = DateTime.Today;
    // Null = not set: a new slip's date is then checked against the shift's
    // open date instead.
    [ObservableProperty]
    private DateTime? _operationalDate;
    // Sets the operational day; a changed day also moves the slip date,
    // unless a saved slip is being edited.
    public void UseOperationalDate(DateTime? day)
    {
        // Compares the date parts only. For example, changing from 08:00 to 17:00 on the same day
        // is not a change, and null to null is not a change either.
        var changed = OperationalDate?.Date != day?.Date;
        OperationalDate = day?.Date;
        // Clearing the day to null leaves SlipDate as it was.
        if (changed && day is not null && EditingSlip is null)
            SlipDate = day.Value.Date;
    }

    /// <summary>
    /// Raises a change notification under the name HasOperationalDate whenever OperationalDate
    /// changes, so bindings to that name re-read.
    /// </summary>
    partial void OnOperationalDateChanged(DateTime? value) => OnPropertyChanged("HasOperationalDate");

    /// <summary>
    /// The default of 12 rows prints 4 pages at RowsPerPage.
    /// </summary>
    [ObservableProperty]
    private string _printRowCountText = "12";
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The open shift for this terminal, found at load. The saved-slips refresh fills it only while
    /// it is still null. Save All refuses to run without it, and Undo uses it as a filter.
    /// </summary>
    private int? _shiftSessionId;
    /// <summary>
    /// Fallback date for the back-dated slip check. It stays null when the shift summary can't be
    /// read.
    /// </summary>
    private DateTime? _shiftOpenedAt;

    [ObservableProperty]
    private bool _printReceiptsOnSave = true;

    // Optional - left blank unless the customer's paper slip carries an
    // odometer reading or a coupon.
    [ObservableProperty]
    private string _newEntryOdometerText = string.Empty;
    [ObservableProperty]
    private string _newEntryCouponText = string.Empty;

    // Slips already saved - this shift's by default, or whatever Search finds.
    [ObservableProperty]
    private ObservableCollection<NozzleCreditSaleDto> _savedSlips = new();

    [ObservableProperty]
    private string? _searchText;
    [ObservableProperty]
    private DateTime? _searchFrom;
    [ObservableProperty]
    private DateTime? _searchTo;
    // 0 = All, 1 = Unsettled only, 2 = Settled/Invoiced only.
    [ObservableProperty]
    private int _searchStatusIndex;
    /// <summary>
    /// On by default. When on, the search is limited to the current shift and its last criteria
    /// argument is 5000; when off, that argument is 500.
    /// </summary>
    [ObservableProperty]
    private bool _searchThisShiftOnly = true;

    /// <summary>
    /// These totals are computed on every read and don't notify by themselves. RefreshTotals and
    /// LoadSavedSlipsAsync raise their change notifications.
    /// </summary>
    public decimal TotalLiters => Entries.Sum(e => e.Liters);
    public decimal TotalAmount => Entries.Sum(e => e.Amount);
    public decimal SavedTotalLiters => SavedSlips.Sum(s => s.LitersSold);
    public decimal SavedTotalAmount => SavedSlips.Sum(s => s.Amount);
    public int SavedCount => SavedSlips.Count;

    /// <summary>
    /// Each change starts a refresh without waiting for it. Errors are caught inside
    /// RefreshSavedCoreAsync and shown in the status.
    /// </summary>
    partial void OnSearchThisShiftOnlyChanged(bool value) => _ = RefreshSavedAsync();

    partial void OnSearchStatusIndexChanged(int value) => _ = RefreshSavedAsync();

    /// <summary>
    /// Runs the same refresh, using whatever the search fields hold at that moment.
    /// </summary>
    [RelayCommand]
    private Task SearchAsync() => RefreshSavedAsync();

    [RelayCommand]
    private async Task ClearSearchAsync()
    {
        SearchText = null;
        SearchFrom = null;
        SearchTo = null;
        // If the index was nonzero, resetting it fires its own refresh. A single clear can
        // therefore queue two reloads behind the gate.
        SearchStatusIndex = 0;
        // Turning "this shift only" back on refreshes through its own
        // change hook.
        if (!SearchThisShiftOnly)
            SearchThisShiftOnly = true;
        else
            await RefreshSavedAsync();
    }

    [RelayCommand]
    private async Task ReprintSlipAsync(NozzleCreditSaleDto? slip)
    {
        if (slip is null)
            return;
        try
        {
            // The slip number falls back to "CR-" plus the id, so slip 42 with no number prints as
            // CR-42. The amount is passed twice among the totals, with zero in the other numeric
            // positions. The label depends on the Emergency Transfer flag.
            await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                slip.SlipNo ?? $"CR-{slip.Id}",
                slip.SlipDate,
                slip.VehiclePlateNumber,
                new List<ReceiptLine>
                {
                    new(slip.ProductName, slip.LitersSold, slip.UnitPrice, slip.Amount, null, null, null)
                },
                slip.Amount,
                0m,
                0m,
                slip.Amount,
                0m,
                0m,
                slip.IsEmergencyTransfer ? "Emergency Transfer (Credit)" : "Credit"));
            StatusMessage = $"Slip of {slip.VehiclePlateNumber} sent to the printer.";
        }
        catch (Exception ex)
        {
            // Print errors only set the status; the command never throws.
            StatusMessage = $"Print failed: {DescribeException(ex)}";
        }
    }

    // Loaded back into the same entry form above for edit-in-place - set
    // while editing, cleared by Cancel Edit or a successful update.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private NozzleCreditSaleDto? _editingSlip;
    /// <summary>
    /// True while the code fills or clears the form itself. The vehicle, product and emergency
    /// hooks check it and skip re-pricing, so a load doesn't fire several price reads halfway
    /// through.
    /// </summary>
    private bool _loadingEdit;

    public bool IsEditing => EditingSlip is not null;

    // Runs the work with the gate held, so calls from this screen never overlap.
    private async Task OneAtATimeAsync(Func<Task> work)
    {
        // A SemaphoreSlim(1,1) lets one holder through and makes later callers wait. The release
        // sits in finally, so a throwing job can't leave the gate closed. A job must not await
        // another OneAtATimeAsync call, because the gate is not reentrant and it would wait on
        // itself. Calls started without await only queue until the current job finishes.
        await _dbGate.WaitAsync();
        try { await work(); } finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Yes/no prompt. The constructor defaults it to ConfirmPrompt.Ask, and it can be injected.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    private readonly ICustomerApiClient? _customerApi;
    /// <summary>
    /// Given the customer list, returns the new vehicle's details, or null when the user cancels.
    /// </summary>
    private readonly Func<IReadOnlyList<CustomerListItemDto>, QuickCreditVehicleDto?>? _askVehicle;
    // Customer the current price was read for - another truck's customer
    // may have a different rate for the same fuel.
    private int? _pricedForCustomerId;

    [RelayCommand]
    private Task QuickAddVehicleAsync() => OneAtATimeAsync(QuickAddVehicleCoreAsync);
    /// <summary>
    /// Runs inside the gate, so it calls RefreshVehiclesAndProductsAsync directly rather than
    /// through another gated wrapper.
    /// </summary>
    private async Task QuickAddVehicleCoreAsync()
    {
        // With no prompt available, this returns quietly and sets no status.
        if (_askVehicle is null) return;
        // Adding a vehicle from here needs the credit slip module's add right.
        if (!_permissions.CanAdd(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to add credit vehicles.";
            return;
        }
        try
        {
            // With no customer API the prompt gets an empty customer list.
            var customers = _customerApi is null
                ? new List<CustomerListItemDto>()
                : await _customerApi.SearchAsync(null);
            var input = _askVehicle(customers);
            if (input is null) return; // cancelled
            var vehicle = await _fuelApi.QuickAddCreditVehicleAsync(input);
            // The list must be refreshed before the code is put in the box, or the resolver would
            // not find the new vehicle. Setting the text then updates the preview and, where the
            // customer changed, re-reads the price.
            await RefreshVehiclesAndProductsAsync();
            NewEntryVehicleCodeText = vehicle.VehicleCode.ToString();
            StatusMessage = $"Vehicle {vehicle.VehicleCode} - {vehicle.PlateNumber} - {vehicle.CustomerName} is ready. Now enter the fuel and liters.";
        }
        catch (Exception ex)
        {
            StatusMessage = DescribeException(ex);
        }
    }

    public CreditSlipEntryViewModel(
        IFuelStationApiClient fuelApi,
        IShiftApiClient shiftApi,
        IProductApiClient productApi,
        UserSessionService session,
        PermissionContext permissions,
        IReceiptPrinter receiptPrinter,
        FuelWorkflowModeContext mode,
        IManagerApprovalPrompt? approval = null,
        Func<string, bool>? confirm = null,
        ICustomerApiClient? customerApi = null,
        LocalizationService? loc = null,
        Func<IReadOnlyList<CustomerListItemDto>, QuickCreditVehicleDto?>? askVehicle = null,
        IPumpRoutineApiClient? routine = null)
    {
        _routine = routine;
        _customerApi = customerApi;
        // An injected delegate takes precedence. Otherwise a prompt is built from the localization
        // service, and with neither one quick-add does nothing.
        _askVehicle = askVehicle
                      ?? (loc is null ? null : new Func<IReadOnlyList<CustomerListItemDto>, QuickCreditVehicleDto?>(c => QuickVehiclePrompt.Ask(c, loc)));
        _approval = approval;
        _confirm = confirm ?? RetailPOS.Client.Wpf.Services.ConfirmPrompt.Ask;
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _productApi = productApi;
        _session = session;
        _permissions = permissions;
        _receiptPrinter = receiptPrinter;
        _mode = mode;
        // Weak subscription, so the mode context doesn't keep this screen alive.
        WeakEvents.FuelMode(_mode, this, vm => vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));
        // Started without awaiting. LoadCoreAsync catches its own errors into the status. Because
        // loading holds the gate, other gated commands wait until it finishes.
        _ = LoadAsync();
    }

    private Task LoadAsync() => OneAtATimeAsync(LoadCoreAsync);
    /// <summary>
    /// Loads in a fixed order: vehicles and products first so the preview can resolve, then the
    /// shift id, then the shift's open time, then the saved slips. The saved slips load only when a
    /// shift is open.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        try
        {
            await RefreshVehiclesAndProductsAsync();
            _shiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            _shiftOpenedAt = null;
            if (_shiftSessionId is { } shiftIdForLoad)
            {
                // A failed summary read is ignored. _shiftOpenedAt stays null, and the back-dated
                // check then relies on OperationalDate alone.
                try { _shiftOpenedAt = (await _shiftApi.GetShiftSummaryAsync(shiftIdForLoad)).OpenedAt; }
                catch { }
            }
            if (_shiftSessionId is null)
            {
                StatusMessage = "No shift is open on this terminal - open one before saving credit slip entries.";
                // Returns without touching the saved list, which keeps whatever it held; at
                // start-up that is an empty list.
                return;
            }
            await LoadSavedSlipsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this screen: {DescribeException(ex)}";
        }
    }

    // Reloads just the saved-slips list, without reloading vehicles/products.
    public Task RefreshSavedAsync() => OneAtATimeAsync(RefreshSavedCoreAsync);
    private async Task RefreshSavedCoreAsync()
    {
        try
        {
            // The shift is looked up only while its id is unknown. A shift opened after this
            // screen loaded is found on the next refresh, but a known id is never asked for again.
            _shiftSessionId ??= await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            await LoadSavedSlipsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this shift's saved slips: {DescribeException(ex)}";
        }
    }

    /// <summary>
    /// Not gated itself. Callers either hold the gate already or, as with save, update and delete,
    /// call it outside the gate.
    /// </summary>
    private async Task LoadSavedSlipsAsync()
    {
        // In the shift-only view with no open shift, the list is emptied without calling the API.
        if (SearchThisShiftOnly && _shiftSessionId is null)
        {
            SavedSlips = new ObservableCollection<NozzleCreditSaleDto>();
        }
        else
        {
            // Blank search text becomes null and other text is trimmed. Status index 1 passes
            // false and 2 passes true, which matches the Unsettled and Settled meanings; any other
            // index passes null.
            var criteria = new CreditSlipSearchDto(
                string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                SearchFrom,
                SearchTo,
                SearchThisShiftOnly ? _shiftSessionId : null,
                SearchStatusIndex switch { 1 => false, 2 => true, _ => null },
                SearchThisShiftOnly ? 5000 : 500);
            var slips = await _fuelApi.SearchNozzleCreditSalesAsync(criteria);
            // Replacing the collection makes the generated setter notify bindings. The three saved
            // totals are notified separately just below.
            SavedSlips = new ObservableCollection<NozzleCreditSaleDto>(slips);
        }
        OnPropertyChanged(nameof(SavedTotalLiters));
        OnPropertyChanged(nameof(SavedTotalAmount));
        OnPropertyChanged(nameof(SavedCount));
    }

    [RelayCommand]
    private async Task AttachSlipPhotoAsync(NozzleCreditSaleDto? slip)
    {
        // Does nothing without the routine API or a slip.
        if (slip is null || _routine is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp|All files|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The picked file is stored under "Slips" by AttachmentStore, and its result goes in
            // as the photo argument. The other extras are passed as null. Errors show the raw
            // exception message.
            await _routine.SetSlipExtrasAsync(slip.Id, null,
                Services.AttachmentStore.Save(dlg.FileName, "Slips"), null, null);
            StatusMessage = "Photo saved with the slip of " + slip.VehiclePlateNumber + ".";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SignSlipAsync(NozzleCreditSaleDto? slip)
    {
        if (slip is null || _routine is null) return;
        // The pad's caption shows the plate, liters to two decimals and the product, for example
        // "KA-1 - 40.00 L Diesel". A null result means the user cancelled.
        var png = Services.SignaturePad.Ask(
            slip.VehiclePlateNumber + " - " + slip.LitersSold.ToString("N2") + " L " + slip.ProductName);
        if (png is null) return;
        try
        {
            await _routine.SetSlipExtrasAsync(slip.Id, null, null, png, null);
            StatusMessage = "Signature saved with the slip of " + slip.VehiclePlateNumber + ".";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // Loads a saved slip back into the entry form; Add then updates that
    // slip instead of adding a new row.
    [RelayCommand]
    private async Task EditSavedSlipAsync(NozzleCreditSaleDto? slip)
    {
        if (slip is null) return;
        // Permission and settled-state checks come before any form field changes, so a refused
        // edit leaves the form as it was.
        if (!_permissions.CanEdit(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to edit credit slips.";
            return;
        }
        if (slip.IsSettled)
        {
            StatusMessage = "This slip is already settled into the customer's invoice" +
                            (slip.InvoiceNo is null ? "" : " " + slip.InvoiceNo) +
                            ". Reopen its shift on Fuel & Forecourt > Shift Corrections to edit it.";
            return;
        }
        // Either lookup can return null, for example when the vehicle has since been made
        // inactive.
        var vehicle = AvailableVehicles.FirstOrDefault(v => v.Id == slip.CreditVehicleId);
        var product = AvailableProducts.FirstOrDefault(p => p.ProductId == slip.ProductId);
        // Fields are set under _loadingEdit so the change hooks don't each re-read the price; a
        // single price read follows after the block.
        _loadingEdit = true;
        try
        {
            EditingSlip = slip;
            // Uses the current vehicle's code when the vehicle is still listed. Otherwise it uses
            // the slip's own code when it is above zero, and otherwise the plate. For example,
            // code 0 puts the plate text in the box, which resolves only if exactly one active
            // plate starts with it.
            NewEntryVehicleCodeText = vehicle?.VehicleCode.ToString()
                                      ?? (slip.VehicleCode > 0 ? slip.VehicleCode.ToString() : slip.VehiclePlateNumber);
            SelectedNewEntryProduct = product;
            NewEntryIsEmergencyTransfer = slip.IsEmergencyTransfer;
            SlipDate = slip.SlipDate;
            NewEntrySlipNoText = slip.SlipNo;
        }
        finally
        {
            _loadingEdit = false;
        }
        // Records whose rate the price below belongs to, so the next vehicle-text change re-reads
        // the price only for a different customer.
        _pricedForCustomerId = vehicle?.CustomerId;
        if (product is not null)
        {
            try
            {
                CurrentUnitPrice = await GetUnitPriceAsync(product, slip.IsEmergencyTransfer, vehicle);
            }
            catch
            {
                // If the price can't be read, the preview falls back to the unit price stored on
                // the slip.
                CurrentUnitPrice = slip.UnitPrice;
            }
        }
        // Liters are shown with up to three decimals, so 40.5 appears as "40.5".
        NewEntryLitersText = slip.LitersSold.ToString("0.###");
        // The saved amount is written under the suppress flag and then marked as manual. Add then
        // keeps the slip's amount rather than recomputing it from liters and the freshly read
        // price.
        _suppressAmountAutoUpdate = true;
        NewEntryAmountText = slip.Amount.ToString("0.00");
        _suppressAmountAutoUpdate = false;
        _amountManuallyEdited = true;
        StatusMessage = $"Editing the slip of {slip.VehiclePlateNumber} ({slip.LitersSold:N1} L {slip.ProductName}) - change it above and press Update Slip, or Cancel Edit.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // ClearEntryForm keeps the selected product, the slip date, the odometer and the coupon.
        EditingSlip = null;
        // Back to a clean entry form.
        ClearEntryForm();
        StatusMessage = "Edit cancelled - the slip is unchanged.";
    }

    /// <summary>
    /// Picks this shift's latest slip by EntryTime, with the highest Id breaking ties. It then goes
    /// through the same permission, settled and confirmation checks as Delete. With no such slip,
    /// nothing happens.
    /// </summary>
    [RelayCommand]
    private Task UndoLastSlipAsync()
    {
        // Only ever THIS shift's latest saved slip, never another's.
        var last = SavedSlips
            .Where(s => s.ShiftSessionId == _shiftSessionId)
            .OrderByDescending(s => s.EntryTime)
            .ThenByDescending(s => s.Id)
            .FirstOrDefault();
        return last is null ? Task.CompletedTask : DeleteSavedSlipAsync(last);
    }

    [RelayCommand]
    private async Task DeleteSavedSlipAsync(NozzleCreditSaleDto? slip)
    {
        if (slip is null) return;
        // Settled slips can't be deleted here - that goes through Shift
        // Corrections, after reopening the shift.
        if (!_permissions.CanDelete(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to delete credit slips.";
            return;
        }
        if (slip.IsSettled)
        {
            StatusMessage = $"This slip is already settled into the customer's invoice" +
                            $"{(slip.InvoiceNo is null ? "" : $" {slip.InvoiceNo}")}. Reopen its shift on Fuel & Forecourt > Shift Corrections to delete it.";
            return;
        }
        // If the user declines, nothing changes and no status is set.
        if (!_confirm($"Delete the credit slip of {slip.VehiclePlateNumber}: {slip.LitersSold:N1} L {slip.ProductName}, {slip.Amount:N2}?"))
            return;
        try
        {
            await _fuelApi.DeleteNozzleCreditSaleAsync(slip.Id);
            // If the deleted slip was loaded for editing, the form is cleared so that Add can't
            // update a slip that no longer exists.
            if (EditingSlip?.Id == slip.Id)
            {
                EditingSlip = null;
                ClearEntryForm();
            }
            await LoadSavedSlipsAsync();
            StatusMessage = $"Deleted the credit slip of {slip.VehiclePlateNumber}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {DescribeException(ex)}";
        }
    }

    /// <summary>
    /// The text fields are cleared under _loadingEdit so the vehicle and emergency hooks don't
    /// re-read the price. The amount is cleared under the suppress flag, and the manual flag is
    /// reset so the next liters value recomputes it. Product, slip date, odometer and coupon are
    /// left as they are.
    /// </summary>
    private void ClearEntryForm()
    {
        _loadingEdit = true;
        try
        {
            NewEntryVehicleCodeText = string.Empty;
            NewEntryLitersText = string.Empty;
            NewEntrySlipNoText = null;
            NewEntryIsEmergencyTransfer = false;
        }
        finally
        {
            _loadingEdit = false;
        }
        _suppressAmountAutoUpdate = true;
        NewEntryAmountText = string.Empty;
        _suppressAmountAutoUpdate = false;
        _amountManuallyEdited = false;
    }

    private async Task RefreshVehiclesAndProductsAsync()
    {
        // Not gated itself. Its callers hold the gate, with Quick Add, load and refresh each
        // running through OneAtATimeAsync.
        var vehicles = await _fuelApi.GetCreditVehiclesAsync();
        AvailableVehicles = new ObservableCollection<CreditVehicleDto>(vehicles.Where(v => v.IsActive));

        var tanks = await _fuelApi.GetTanksAsync();
        // Tanks are grouped by product, so a fuel stored in two tanks appears once, named from its
        // first tank.
        var fuelOptions = tanks
            .GroupBy(t => t.ProductId)
            .Select(g => new CreditSlipProductOption
            {
                ProductId = g.Key,
                ProductName = g.First().ProductName,
                IsFuel = true
            })
            .ToList();

        var fuelProductIds = fuelOptions.Select(f => f.ProductId).ToHashSet();
        var generalProducts = (await _productApi.SearchAsync(null))
            .Where(p => p.IsActive && !fuelProductIds.Contains(p.Id))
            .Select(p => new CreditSlipProductOption { ProductId = p.Id, ProductName = p.Name, IsFuel = false })
            .ToList();

        AvailableProducts = new ObservableCollection<CreditSlipProductOption>(fuelOptions.Concat(generalProducts));
        // The preview is recomputed because the same typed text may now resolve differently.
        UpdateResolvedVehiclePreview();
    }

    /// <summary>
    /// Chooses one price source in order: cost price for an Emergency Transfer; the fleet price for
    /// a fuel with a vehicle; the current pump price for a fuel without one; otherwise the
    /// product's sale price. Non-fuel items never use a vehicle rate. A product that isn't found
    /// gives 0.
    /// </summary>
    private async Task<decimal> GetUnitPriceAsync(CreditSlipProductOption product, bool isEmergencyTransfer = false,
        CreditVehicleDto? vehicle = null)
    {
        // Emergency Transfer = the item's cost price, never the customer's
        // own agreed rate.
        if (isEmergencyTransfer)
        {
            var product0 = await _productApi.GetByIdAsync(product.ProductId);
            return product0?.CostPrice ?? 0m;
        }
        if (product.IsFuel && vehicle is not null)
            return await _fuelApi.GetFleetPriceAsync(vehicle.Id, product.ProductId);
        if (product.IsFuel)
            return await _fuelApi.GetCurrentFuelPriceAsync(product.ProductId);
        var p = await _productApi.GetByIdAsync(product.ProductId);
        return p?.SalePrice ?? 0m;
    }

    [RelayCommand]
    private Task RefreshVehiclesAsync() => OneAtATimeAsync(RefreshVehiclesCoreAsync);
    /// <summary>
    /// Gated refresh behind the Refresh button. The status reports how many active vehicles were
    /// loaded.
    /// </summary>
    private async Task RefreshVehiclesCoreAsync()
    {
        try
        {
            await RefreshVehiclesAndProductsAsync();
            StatusMessage = $"Refreshed - {AvailableVehicles.Count} active vehicle(s) available.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Refresh failed: {DescribeException(ex)}";
        }
    }

    // Accepts the vehicle's tag code, its numeric vehicle code, or the start
    // of its plate number (only when that matches exactly one vehicle). A
    // scanned "V:" prefix is stripped first.
    private CreditVehicleDto? TryResolveVehicle(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text.Trim().StartsWith("V:", StringComparison.OrdinalIgnoreCase))
            text = text.Trim()[2..];
        var tag = text.Trim();
        var byTag = AvailableVehicles.FirstOrDefault(v =>
            v.TagCode is not null && string.Equals(v.TagCode, tag, StringComparison.OrdinalIgnoreCase));
        if (byTag is not null) return byTag;
        if (int.TryParse(text, out var code))
        {
            var byCode = AvailableVehicles.FirstOrDefault(v => v.VehicleCode == code);
            if (byCode is not null) return byCode;
        }
        var byPlate = AvailableVehicles
            .Where(v => v.PlateNumber.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return byPlate.Count == 1 ? byPlate[0] : null;
    }

    partial void OnNewEntryVehicleCodeTextChanged(string value)
    {
        // The preview updates even while an edit is loading; only the price read is skipped.
        UpdateResolvedVehiclePreview();
        if (_loadingEdit) return;
        // A different truck can have a different customer rate for the SAME
        // fuel, so the shown price must be read again whenever the resolved
        // truck's customer actually changes.
        var vehicleCustomer = TryResolveVehicle(value)?.CustomerId;
        // An unresolved vehicle counts as customer null. For example, clearing the box after
        // pricing for one customer re-reads the price at the plain fuel price.
        if (vehicleCustomer != _pricedForCustomerId)
        {
            _pricedForCustomerId = vehicleCustomer;
            // With no product selected, only the customer id is recorded.
            if (SelectedNewEntryProduct is not null)
                _ = RefreshCurrentUnitPriceAsync();
        }
    }

    partial void OnSelectedNewEntryProductChanged(CreditSlipProductOption? value)
    {
        // An edit load reads the price once on its own, so the hook stays quiet during it.
        if (_loadingEdit) return;
        _ = RefreshCurrentUnitPriceAsync();
    }

    private Task RefreshCurrentUnitPriceAsync() => OneAtATimeAsync(RefreshCurrentUnitPriceCoreAsync);
    /// <summary>
    /// Reads the price for the current product, emergency flag and resolved vehicle. On failure the
    /// old price and amount stay and only the status changes.
    /// </summary>
    private async Task RefreshCurrentUnitPriceCoreAsync()
    {
        if (SelectedNewEntryProduct is null)
        {
            CurrentUnitPrice = 0m;
            return;
        }
        try
        {
            CurrentUnitPrice = await GetUnitPriceAsync(
                SelectedNewEntryProduct, NewEntryIsEmergencyTransfer,
                TryResolveVehicle(NewEntryVehicleCodeText));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not fetch the current price: {DescribeException(ex)}";
            return;
        }
        // Reset after every successful read. With 40 liters typed, switching to a fuel priced 3.25
        // rewrites the amount as "130.00" even if one was typed before.
        _amountManuallyEdited = false;
        RecomputeAmountPreviewIfNotManuallyEdited();
    }

    /// <summary>
    /// The amount is recomputed only while it isn't marked as manual.
    /// </summary>
    partial void OnNewEntryLitersTextChanged(string value) => RecomputeAmountPreviewIfNotManuallyEdited();

    partial void OnNewEntryIsEmergencyTransferChanged(bool value)
    {
        if (_loadingEdit) return;
        _ = RefreshCurrentUnitPriceAsync();
    }

    /// <summary>
    /// Any write made outside the suppress flag counts as manual, including clearing the box by
    /// hand. A manually emptied amount still blocks recomputing until the next price read.
    /// </summary>
    partial void OnNewEntryAmountTextChanged(string value)
    {
        if (_suppressAmountAutoUpdate) return;
        _amountManuallyEdited = true;
    }

    private void RecomputeAmountPreviewIfNotManuallyEdited()
    {
        if (_amountManuallyEdited) return;
        // Unreadable or non-positive liters leave the amount as it was. Parsing uses the current
        // culture.
        if (!decimal.TryParse(NewEntryLitersText, out var liters) || liters <= 0m) return;
        _suppressAmountAutoUpdate = true;
        // Math.Round on a decimal defaults to round-half-to-even. For example, 12.345 L x 2.50 =
        // 30.8625 becomes "30.86".
        NewEntryAmountText = Math.Round(liters * CurrentUnitPrice, 2).ToString("0.00");
        _suppressAmountAutoUpdate = false;
    }

    /// <summary>
    /// Builds a one-line hint: a check mark with code, plate and customer when the text resolves, a
    /// warning when several plates start with the text, and a not-found message otherwise.
    /// </summary>
    private void UpdateResolvedVehiclePreview()
    {
        if (string.IsNullOrWhiteSpace(NewEntryVehicleCodeText))
        {
            ResolvedVehiclePreview = string.Empty;
            return;
        }
        var text = NewEntryVehicleCodeText;
        var resolved = TryResolveVehicle(text);
        if (resolved is not null)
        {
            ResolvedVehiclePreview = $"✓ {resolved.VehicleCode} - {resolved.PlateNumber} - {resolved.CustomerName}";
            return;
        }
        var looksLikeSingleCode = int.TryParse(text, out var code)
                                  && AvailableVehicles.Any(v => v.VehicleCode == code);
        var matchCount = AvailableVehicles.Count(v =>
            v.PlateNumber.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        ResolvedVehiclePreview = !looksLikeSingleCode && matchCount > 1
            ? $"⚠ {matchCount} vehicles match \"{text}\" - use 🔍 Browse All Vehicles to pick the right one."
            : "✗ No matching active vehicle - check the code, or press Refresh if it was just created.";
    }

    private void RefreshTotals()
    {
        // Entries changes don't raise these by themselves, so every add, remove or save calls
        // this.
        OnPropertyChanged(nameof(TotalLiters));
        OnPropertyChanged(nameof(TotalAmount));
    }

    [RelayCommand]
    private void RemoveEntry(CreditSlipEntryRow row)
    {
        // Removes only an unsaved row; saved slips are not touched.
        Entries.Remove(row);
        RefreshTotals();
    }

    private static string DescribeException(Exception ex) => UserMessage.From(ex);

    // Builds the bubble-sheet form holding the Vehicle/Fuel/Liters table,
    // RowsPerPage rows to a page across as many pages as the row count
    // needs. Printed blank, and used again to read photos of filled pages
    // back through the same per-row field keys.
    private BubbleSheetStudio.Models.FormDesign BuildCreditSlipTableDesign(int totalRowsNeeded)
    {
        var design = new BubbleSheetStudio.Models.FormDesign
        {
            Title = "Credit Slip Entries",
            Pages = new List<BubbleSheetStudio.Models.FormPage>()
        };
        // The choice texts are the current fuel names in list order. A scan matches the read name
        // against these names exactly.
        var fuelChoices = AvailableProducts.Where(p => p.IsFuel).Select(p => p.ProductName).ToList();
        var pageCount = Math.Max(1, (int)Math.Ceiling(totalRowsNeeded / (double)RowsPerPage));
        for (var p = 0; p < pageCount; p++)
            design.Pages.Add(new BubbleSheetStudio.Models.FormPage { Title = $"Page {p + 1}" });

        for (var i = 0; i < totalRowsNeeded; i++)
        {
            var pageIndex = i / RowsPerPage;
            var rowOnPage = i % RowsPerPage;
            var y = 30.0 + rowOnPage * 70.0;
            // Each block's field key uses the global row index, such as Row4_Liters for entry 5,
            // and the scan looks results up by these keys. The vehicle code is read as three
            // digits.
            design.Pages[pageIndex].Blocks.Add(new BubbleSheetStudio.Models.FormBlock
            {
                Type = BubbleSheetStudio.Models.BlockType.NumericDigitGrid,
                Label = $"Entry {i + 1}: Vehicle Code",
                X = 15, Y = y, DigitCount = 3,
                HostFieldKey = $"Row{i}_VehicleCode"
            });
            design.Pages[pageIndex].Blocks.Add(new BubbleSheetStudio.Models.FormBlock
            {
                Type = BubbleSheetStudio.Models.BlockType.ChoiceGrid,
                Label = "Fuel Type",
                X = 53, Y = y,
                Choices = fuelChoices,
                HostFieldKey = $"Row{i}_Product"
            });
            // Liters are read as five digits with one decimal place.
            design.Pages[pageIndex].Blocks.Add(new BubbleSheetStudio.Models.FormBlock
            {
                Type = BubbleSheetStudio.Models.BlockType.NumericDigitGrid,
                Label = "Liters",
                X = 116, Y = y,
                DigitCount = 5, DecimalPlaces = 1,
                HostFieldKey = $"Row{i}_Liters"
            });
        }
        return design;
    }

    [RelayCommand]
    private void PrintBlankSheets()
    {
        // The checks run in order: a positive row count, at least one fuel, then a default
        // printer. Each failure only sets the status.
        if (!int.TryParse(PrintRowCountText, out var totalRows) || totalRows <= 0)
        {
            StatusMessage = "Enter how many entry rows you need printed.";
            return;
        }
        if (!AvailableProducts.Any(p => p.IsFuel))
        {
            StatusMessage = "No fuel types found for this station yet.";
            return;
        }
        // A new PrinterSettings reports the machine's default printer.
        var printerName = new System.Drawing.Printing.PrinterSettings().PrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            StatusMessage = "No default printer is set on this computer.";
            return;
        }
        try
        {
            var design = BuildCreditSlipTableDesign(totalRows);
            BubbleSheetStudio.Rendering.FormRenderer.Print(design, printerName);
            // For example, 12 rows report 4 page(s) for 12 entries.
            StatusMessage = $"Sent to {printerName} - {design.Pages.Count} page(s) for {totalRows} entries.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Print failed: {DescribeException(ex)}";
        }
    }

    [RelayCommand]
    private async Task AddManualEntryAsync() => await OneAtATimeAsync(AddManualEntryCoreAsync);
    /// <summary>
    /// Runs inside the gate. The checks run in order: add right, approval right for an Emergency
    /// Transfer, resolved vehicle, selected product, no future date, back-date confirmation, and
    /// liters or amount. A price is then read fresh, rather than taken from CurrentUnitPrice.
    /// </summary>
    private async Task AddManualEntryCoreAsync()
    {
        // Adding a row needs the credit slip module's add right.
        if (!_permissions.CanAdd(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to add credit slip entries.";
            return;
        }
        // Emergency Transfer bypasses the customer's credit limit, so it
        // needs approval rights, not just ordinary add access.
        if (NewEntryIsEmergencyTransfer && !_permissions.CanApprove(PermissionModule.SalespersonModule))
        {
            StatusMessage = "Emergency Transfer needs manager approval rights - a regular attendant can't bypass a customer's credit limit this way.";
            return;
        }
        var vehicle = TryResolveVehicle(NewEntryVehicleCodeText);
        if (vehicle is null)
        {
            StatusMessage = "Enter a valid vehicle code or plate number - no active vehicle matches.";
            return;
        }
        if (SelectedNewEntryProduct is null)
        {
            StatusMessage = "Select a fuel type.";
            return;
        }
        if (SlipDate.Date > DateTime.Today)
        {
            StatusMessage = "The slip date can't be in the future.";
            return;
        }
        // A new slip dated before the operational day (or, when none is set,
        // the shift's open date) has to be confirmed; edits of saved slips
        // are not asked again.
        if (EditingSlip is null && (OperationalDate ?? _shiftOpenedAt) is { } shiftDate &&
            SlipDate.Date < shiftDate.Date &&
            !_confirm($"The slip date {SlipDate:dd-MMM-yyyy} is before this shift's date ({shiftDate:dd-MMM-yyyy}). Save it on this shift anyway?"))
            return;
        // Liters are accepted only above zero. Otherwise a positive amount must be present, and
        // the liters are then derived from it.
        var hasLiters = decimal.TryParse(NewEntryLitersText, out var liters) && liters > 0m;
        if (!hasLiters && !(decimal.TryParse(NewEntryAmountText, out var amt0) && amt0 > 0m))
        {
            StatusMessage = "Enter the liters, or the amount written on the slip.";
            return;
        }

        try
        {
            var unitPrice = await GetUnitPriceAsync(SelectedNewEntryProduct, NewEntryIsEmergencyTransfer, vehicle);
            if (!hasLiters)
            {
                // Amount known, liters not: the liters are derived from the
                // amount (to 3 decimals) - refused only when the item has no
                // price to divide by.
                if (unitPrice <= 0m)
                {
                    StatusMessage = $"{SelectedNewEntryProduct.ProductName} has no price set, so the liters can't be worked out from the amount - set a fuel price or type the liters.";
                    return;
                }
                // For example, an amount of 100 at 3.30 gives 30.303 liters.
                liters = Math.Round(decimal.Parse(NewEntryAmountText) / unitPrice, 3);
            }
            // A typed amount above zero wins over the computed one. For example, 40 L at 3.25
            // computes 130.00, but a typed 131 is kept.
            var computedAmount = Math.Round(liters * unitPrice, 2);
            var amount = decimal.TryParse(NewEntryAmountText, out var manualAmount) && manualAmount > 0
                ? manualAmount
                : computedAmount;
            if (amount <= 0m)
            {
                StatusMessage = $"Amount works out to zero - {SelectedNewEntryProduct.ProductName} has no price configured. Set a fuel price first, or type an amount manually.";
                return;
            }
            // Derived from the final amount, so liters x unit price adds up
            // to the amount shown on this screen.
            var unitForSlip = amount / liters;

            var emergencyFlag = NewEntryIsEmergencyTransfer;

            // While editing a saved slip, update that slip instead of adding
            // a new row.
            if (EditingSlip is { } editing)
            {
                await UpdateSavedSlipAsync(editing, vehicle, SelectedNewEntryProduct, liters, unitForSlip, emergencyFlag);
                return;
            }

            // The odometer is kept only when it parses above zero. The coupon is trimmed, and left
            // null when blank.
            Entries.Add(new CreditSlipEntryRow
            {
                VehicleCode = vehicle.VehicleCode,
                VehicleDisplay = $"{vehicle.VehicleCode} - {vehicle.PlateNumber} - {vehicle.CustomerName}",
                CreditVehicleId = vehicle.Id,
                ProductId = SelectedNewEntryProduct.ProductId,
                ProductName = SelectedNewEntryProduct.ProductName,
                Liters = liters,
                UnitPrice = unitForSlip,
                Source = "Manual",
                SlipDate = SlipDate,
                SlipNo = NewEntrySlipNoText,
                OdometerKm = decimal.TryParse(NewEntryOdometerText, out var odo0) && odo0 > 0 ? odo0 : (decimal?)null,
                CouponCode = string.IsNullOrWhiteSpace(NewEntryCouponText) ? null : NewEntryCouponText.Trim(),
                IsEmergencyTransfer = emergencyFlag
            });

            // These writes are not under _loadingEdit. Clearing the vehicle can queue a price read
            // through the customer hook, and turning the emergency flag off queues another. Both
            // wait behind the gate until this Add finishes.
            NewEntryVehicleCodeText = string.Empty;
            NewEntryLitersText = string.Empty;
            NewEntrySlipNoText = null;
            NewEntryOdometerText = NewEntryCouponText = string.Empty;
            NewEntryIsEmergencyTransfer = false;
            _suppressAmountAutoUpdate = true;
            NewEntryAmountText = string.Empty;
            _suppressAmountAutoUpdate = false;
            _amountManuallyEdited = false;
            // The message reports the final amount, typed or computed, with the display currency
            // symbol.
            StatusMessage = emergencyFlag
                ? $"Added (🚨 Emergency Transfer - at cost): {vehicle.PlateNumber}, {liters:N1} L {SelectedNewEntryProduct.ProductName}, {Converters.CurrencyDisplay.Symbol} {amount:N2}."
                : $"Added: {vehicle.PlateNumber}, {liters:N1} L {SelectedNewEntryProduct.ProductName}, {Converters.CurrencyDisplay.Symbol} {amount:N2}.";
            RefreshTotals();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not add entry: {DescribeException(ex)}";
        }
    }

    private async Task UpdateSavedSlipAsync(NozzleCreditSaleDto editing, CreditVehicleDto vehicle,
        CreditSlipProductOption product, decimal liters, decimal unitPrice, bool emergency)
    {
        // Checked again here because the Add path checks only the add right.
        if (!_permissions.CanEdit(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to edit credit slips.";
            return;
        }
        // Both approval flags start false. Each one is set only on a retry after a manager agrees.
        var dto = new UpdateNozzleCreditSaleDto(
            editing.Id,
            product.ProductId,
            vehicle.Id,
            liters,
            unitPrice,
            SlipDate,
            NewEntrySlipNoText,
            emergency,
            _session.UserId ?? 1,
            false, // approval flags only apply when first confirmed via prompt below
            false);
        try
        {
            NozzleCreditSaleDto saved;
            // Same manager-approval retry as Save All.
            try
            {
                // A catch clause doesn't cover exceptions thrown inside a sibling catch. If a
                // retry with one approval then fails for the other reason, that failure goes
                // straight to the outer catch without a second prompt.
                saved = await _fuelApi.UpdateNozzleCreditSaleAsync(dto);
            }
            catch (InvalidOperationException ex)
                when (ex.Message.Contains("per liter, but the") && _approval is not null)
            {
                // If the manager declines, the original exception is rethrown and the outer catch
                // reports "Update failed".
                if (!await _approval.ApproveAsync($"{vehicle.PlateNumber}: {ex.Message}"))
                    throw;
                saved = await _fuelApi.UpdateNozzleCreditSaleAsync(dto with { PriceApprovedByManager = true });
            }
            catch (FleetLimitExceededException fleetEx) when (_approval is not null)
            {
                if (!await _approval.ApproveAsync($"{vehicle.PlateNumber}: {fleetEx.Message}"))
                    throw;
                saved = await _fuelApi.UpdateNozzleCreditSaleAsync(dto with { LimitApprovedByManager = true });
            }
            // Only a successful update leaves edit mode, clears the form and reloads the saved
            // list.
            EditingSlip = null;
            ClearEntryForm();
            await LoadSavedSlipsAsync();
            StatusMessage =
                $"Updated the credit slip of {saved.VehiclePlateNumber}: {saved.LitersSold:N1} L {saved.ProductName}, {saved.Amount:N2}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Update failed: {DescribeException(ex)}";
        }
    }

    [RelayCommand]
    private async Task UploadBubbleSheetsAsync()
    {
        // Multiple photos are picked at once. Their order in the dialog decides the page order.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose all filled Credit Slip photos, one per printed page, in order",
            Multiselect = true
        };
        if (dlg.ShowDialog() != true) return;
        IsBusy = true;
        try
        {
            // Each photo is taken as one full page. For example, 2 photos give 6 rows, keyed Row0
            // to Row5 as printed.
            var totalRows = dlg.FileNames.Length * RowsPerPage;
            var design = BuildCreditSlipTableDesign(totalRows);
            List<BubbleSheetStudio.Scanning.FieldReadResult> results;
            if (dlg.FileNames.Length == 1)
            {
                // The bitmap is disposed by using once the scan returns.
                using var photo = new System.Drawing.Bitmap(dlg.FileNames[0]);
                results = BubbleSheetStudio.Scanning.FormScanner.Scan(photo, design);
            }
            else
            {
                // One photo per printed page, picked together in print order.
                var bitmaps = dlg.FileNames.Select(f => new System.Drawing.Bitmap(f)).ToList();
                // The bitmaps are disposed in finally, whether the scan succeeds or throws.
                try { results = BubbleSheetStudio.Scanning.FormScanner.ScanMultiPage(bitmaps, design); }
                finally { foreach (var b in bitmaps) b.Dispose(); }
            }

            int addedCount = 0, unresolvedCount = 0;
            for (var i = 0; i < totalRows; i++)
            {
                var vehicleResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_VehicleCode");
                var productResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_Product");
                var litersResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_Liters");

                // A row with no mark in any of its three fields is skipped without being counted.
                if (string.IsNullOrWhiteSpace(vehicleResult?.Value)
                    && string.IsNullOrWhiteSpace(productResult?.Value)
                    && string.IsNullOrWhiteSpace(litersResult?.Value))
                    continue; // genuinely blank row, nothing written here

                // A row read only in part, or with an unparseable code or liters, counts as
                // unresolved and is not added.
                if (vehicleResult?.Value is null || !int.TryParse(vehicleResult.Value, out var code)
                    || productResult?.Value is null
                    || litersResult?.Value is null || !decimal.TryParse(litersResult.Value, out var liters))
                {
                    unresolvedCount++;
                    continue;
                }

                var vehicle = AvailableVehicles.FirstOrDefault(v => v.VehicleCode == code);
                // A product matches only on an exact fuel name. A vehicle matches only on its
                // exact numeric code.
                var product = AvailableProducts.FirstOrDefault(p => p.IsFuel && p.ProductName == productResult.Value);
                if (vehicle is null || product is null)
                {
                    unresolvedCount++;
                    continue;
                }

                // Scanned rows are never Emergency Transfers, so each one is priced at the matched
                // vehicle's fleet rate.
                var unitPrice = await GetUnitPriceAsync(product, false, vehicle);
                // A row's confidence is the lowest of its three field reads. For example, 0.95,
                // 0.60 and 0.90 give 0.60.
                var confidence = new[]
                {
                    vehicleResult.Confidence,
                    productResult.Confidence,
                    litersResult.Confidence
                }.Min();
                // Every scanned row takes the form's current slip date. No slip number, odometer
                // or coupon is set.
                Entries.Add(new CreditSlipEntryRow
                {
                    VehicleCode = vehicle.VehicleCode,
                    VehicleDisplay = $"{vehicle.VehicleCode} - {vehicle.PlateNumber} - {vehicle.CustomerName}",
                    CreditVehicleId = vehicle.Id,
                    ProductId = product.ProductId,
                    ProductName = product.ProductName,
                    Liters = liters,
                    UnitPrice = unitPrice,
                    Source = "Scanned",
                    Confidence = confidence,
                    SlipDate = SlipDate
                });
                addedCount++;
            }

            RefreshTotals();
            StatusMessage = unresolvedCount == 0
                ? $"Added {addedCount} entries from {dlg.FileNames.Length} photo(s)."
                : $"Added {addedCount} entries; {unresolvedCount} row(s) couldn't be matched to a real vehicle/fuel type and were skipped - check those rows and add them manually if needed.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not read the photo(s): {DescribeException(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Not gated. The guards run in order: add right, a non-empty list, a logged-in user, and an
    /// open shift.
    /// </summary>
    [RelayCommand]
    private async Task SaveAllAsync()
    {
        // Saving needs the module's add right too.
        if (!_permissions.CanAdd(PermissionModule.SalespersonModule))
        {
            StatusMessage = "You don't have permission to save credit slip entries.";
            return;
        }
        if (Entries.Count == 0)
        {
            StatusMessage = "No entries to save.";
            return;
        }
        if (_session.UserId is not { } userId)
        {
            StatusMessage = "No user is logged in.";
            return;
        }
        if (_shiftSessionId is null)
        {
            StatusMessage = "No shift is open on this terminal - open one before saving.";
            return;
        }

        IsBusy = true;
        var savedCount = 0;
        try
        {
            // Iterates a snapshot, so rows can be removed from Entries inside the loop. Rows save
            // in list order.
            foreach (var entry in Entries.ToList())
            {
                var dto = new CreateNozzleCreditSaleDto(
                    _shiftSessionId.Value,
                    entry.ProductId,
                    entry.CreditVehicleId,
                    entry.Liters,
                    entry.UnitPrice,
                    userId,
                    entry.SlipDate,
                    entry.SlipNo,
                    entry.IsEmergencyTransfer,
                    false,
                    false);
                NozzleCreditSaleDto saved;
                try
                {
                    saved = await _fuelApi.RecordNozzleCreditSaleAsync(dto);
                }
                catch (InvalidOperationException ex)
                    when (ex.Message.Contains("per liter, but the") && _approval is not null)
                {
                    // The unit price is off this vehicle's fleet rate - ask a
                    // manager to confirm instead of failing.
                    if (!await _approval.ApproveAsync($"{entry.VehicleDisplay}: {ex.Message}"))
                        throw;
                    // Retried once with the price approval set. If the manager declines, the
                    // exception is rethrown and ends the loop.
                    saved = await _fuelApi.RecordNozzleCreditSaleAsync(dto with { PriceApprovedByManager = true });
                }
                catch (FleetLimitExceededException fleetEx) when (_approval is not null)
                {
                    if (!await _approval.ApproveAsync($"{entry.VehicleDisplay}: {fleetEx.Message}"))
                        throw;
                    saved = await _fuelApi.RecordNozzleCreditSaleAsync(dto with { LimitApprovedByManager = true });
                }
                // A row is removed only after it is recorded. A failure later in the loop leaves
                // this row saved and gone from the list.
                Entries.Remove(entry);
                savedCount++;
                // Odometer/coupon from the paper slip, when recorded.
                if (_routine is not null && (entry.OdometerKm is not null || entry.CouponCode is not null))
                {
                    try
                    {
                        // A failure here only sets the status. It doesn't stop the loop or undo
                        // the save.
                        await _routine.SetSlipExtrasAsync(saved.Id, entry.OdometerKm, null, null, entry.CouponCode);
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = $"{entry.VehicleDisplay}: {ex.Message}";
                    }
                }
                if (PrintReceiptsOnSave)
                {
                    try
                    {
                        // The receipt is built from what the server returned, not from the row.
                        // The slip number falls back to "CR-" plus the new id.
                        await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                            saved.SlipNo ?? $"CR-{saved.Id}",
                            saved.SlipDate,
                            saved.VehiclePlateNumber,
                            new List<ReceiptLine>
                            {
                                new(saved.ProductName, saved.LitersSold, saved.UnitPrice, saved.Amount, null, null, null)
                            },
                            saved.Amount,
                            0m,
                            0m,
                            saved.Amount,
                            0m,
                            0m,
                            entry.IsEmergencyTransfer ? "Emergency Transfer (Credit)" : "Credit"));
                    }
                    catch
                    {
                        // The slip is saved either way - a print failure
                        // doesn't undo or fail the save.
                    }
                }
            }
            StatusMessage =
                $"Saved {savedCount} credit slip {(savedCount == 1 ? "entry" : "entries")}.";
        }
        catch (Exception ex)
        {
            // The first failure stops the loop. The message tells apart "saved some, then failed"
            // from "saved none", for example "Saved 2 entries, then failed".
            StatusMessage = savedCount > 0
                ? $"Saved {savedCount} entr{(savedCount == 1 ? "y" : "ies")}, then failed: {DescribeException(ex)} - the remaining entries are still listed below; fix the issue and press Save All again."
                : $"Save failed: {DescribeException(ex)}";
        }
        finally
        {
            // Runs whether the loop finished or failed, since rows may already have been removed.
            RefreshTotals();
            IsBusy = false;
        }

        // Reload the saved list separately, so a reload failure never reads
        // like a failure of the save itself.
        if (savedCount > 0)
        {
            try
            {
                // Runs after IsBusy is cleared and outside the save's try. A failure here is
                // appended to the save message.
                await LoadSavedSlipsAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"{StatusMessage} (Could not reload the saved slips: {DescribeException(ex)})";
            }
        }
    }
}
