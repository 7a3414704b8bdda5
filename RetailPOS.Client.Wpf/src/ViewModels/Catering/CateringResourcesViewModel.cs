/*
 * Backs a WPF screen that manages one catering event's resources: staff, hired items with their
 * plan, issue and return counts, vehicles, vendor costs and their payment, the checklist and the
 * sent-out mark. The constructor starts loading the master lists (staff, hire items, vehicles,
 * suppliers and bank accounts) and then the open events. Selecting an event calls OpenAsync, which
 * fetches that event's resources and refills every per-event collection. Editing commands go
 * through RunAsync, which needs a loaded event and edit permission, then makes the API call, sets
 * a status message and reloads the event so the collections match the server. Errors reach the
 * view only through StatusMessage and are not rethrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>Catering event resources: the event's staff, hired items, vehicles and
/// vendor costs, the event checklist and the "has it been sent out?" check-off.</summary>
public partial class CateringResourcesViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IAccountingApiClient? _accounting;
    private readonly IA4InvoicePrintService? _print;
    /// <summary>
    /// Backing field for OpenEventId; it keeps a requested event id until LoadEventsAsync reads and
    /// clears it.
    /// </summary>
    private int? _openEventId;

    /// <summary>
    /// Each choice list is built by CateringUi.Choices from raw values and a resource key prefix;
    /// the raw values are what the commands send, such as the "Waiter" and "Kitchen" defaults
    /// below.
    /// </summary>
    public IReadOnlyList<CateringChoice> Roles { get; } = CateringUi.Choices(CateringStaffViewModel.RoleValues, "Catering.Role.");
    public IReadOnlyList<CateringChoice> Purposes { get;  } = CateringUi.Choices(["Kitchen", "Crockery", "Furniture", "Staff", "Other"], "Catering.Purpose.");
    public IReadOnlyList<CateringChoice> CostCategories { get; } = CateringUi.Choices(["Decoration", "Tent", "Sound", "Lighting", "Transport", "Labour", "Hall", "Other"], "Catering.CostCategory.");
    public IReadOnlyList<CateringChoice> Stages { get; } = CateringUi.Choices(["Kitchen", "Dispatch", "Site", "Return"], "Catering.Stage.");
    public IReadOnlyList<CateringChoice> PayModes { get; } = CateringUi.Choices(["Cash", "Bank", "Wallet", "Cheque"], "Catering.PayMode.");
    /// <summary>Printed languages for the event sheet.</summary>
    public IReadOnlyList<CateringChoice> PrintLanguages { get; } = CateringUi.PrintLanguages;

    [ObservableProperty] private CateringEventListItemDto? selectedEvent;
    /// <summary>
    /// HasEvent and IsDispatched are both computed from Current, so a new Current raises change
    /// notices for both; IsDispatched is named by a string here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEvent), "IsDispatched")]
    private CateringResourcesDto? current;

    [ObservableProperty] private CateringStaffDto? staffToAdd;
    [ObservableProperty] private string staffRole = "Waiter";
    [ObservableProperty] private decimal? staffWage;
    [ObservableProperty] private CateringEventStaffDto? selectedStaff;
    /// <summary>
    /// Sum of the loaded staff wages, recomputed by OpenAsync.
    /// </summary>
    [ObservableProperty] private decimal staffTotal;

    [ObservableProperty] private CateringHireItemDto? itemToAdd;
    [ObservableProperty] private decimal itemQty;
    [ObservableProperty] private CateringItemRow? selectedItem;

    [ObservableProperty] private CateringVehicleDto? vehicleToAdd;
    [ObservableProperty] private string vehiclePurpose = "Kitchen";
    /// <summary>
    /// Departure time typed as h:mm or hh:mm; left blank it means no departure time.
    /// </summary>
    [ObservableProperty] private string vehicleDepart = "";
    [ObservableProperty] private decimal vehicleTripCost;
    [ObservableProperty] private CateringEventVehicleDto? selectedVehicle;

    [ObservableProperty] private CateringOptionDto? costSupplier;
    /// <summary>
    /// Free-text vendor name, sent together with CostSupplier's id, which may be null.
    /// </summary>
    [ObservableProperty] private string costVendor = string.Empty;
    [ObservableProperty] private string costCategory = "Decoration";
    [ObservableProperty] private string costDescription = string.Empty;
    [ObservableProperty] private decimal costAmount;
    [ObservableProperty] private CateringEventCostDto? selectedCost;
    /// <summary>
    /// Every change calls BankChoice.SetMode through OnCostPayModeChanged; PayCostAsync also sends
    /// this value.
    /// </summary>
    [ObservableProperty] private string costPayMode = "Cash";
    public BankAccountChoice BankChoice { get; } = new();

    // The event's checklist.
    [ObservableProperty] private CateringChecklistItemDto? selectedTask;
    [ObservableProperty] private string newTaskStage = "Site";
    [ObservableProperty] private string newTask = string.Empty;

    [ObservableProperty] private string? dispatchNotes;
    /// <summary>
    /// Replaced in the constructor by CateringUi.DefaultPrintLanguage.
    /// </summary>
    [ObservableProperty] private string printLanguage = "en";

    [ObservableProperty] private string? statusMessage;
    /// <summary>
    /// Set only while RunAsync is running work; ToggleTaskAsync and PrintSheetAsync leave it alone.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    public CateringResourcesViewModel(ICateringApiClient api, PermissionContext permissions, UserSessionService session,
        IAccountingApiClient? accounting = null, IA4InvoicePrintService? print = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _accounting = accounting;
        _print = print;
        PrintLanguage = CateringUi.DefaultPrintLanguage;
        // Not awaited: LoadListsAsync catches its own exceptions and writes them to StatusMessage.
        _ = LoadListsAsync();
    }

    // An event to show: selected when it is in the list, opened directly otherwise.
    public int? OpenEventId
    {
        get => _openEventId;
        set
        {
            _openEventId = value;
            // A null value only clears the pending request.
            if (value is { } id)
            {
                // If Events has not loaded yet, the id is not found and the event is opened
                // directly; the id stays in _openEventId, so the next LoadEventsAsync selects it
                // or opens it again.
                var listed = Events.FirstOrDefault(e => e.Id == id);
                if (listed != null)
                {
                    // Selecting fires OnSelectedEventChanged, which opens the event.
                    SelectedEvent = listed;
                    return;
                }
                _ = OpenAsync(id);
            }
        }
    }

    public bool HasEvent => Current != null;
    public bool IsDispatched => Current?.DispatchedAt.HasValue == true;
    public bool CanEdit => _permissions.CanAdd(PermissionModule.Catering)
                           || _permissions.CanEdit(PermissionModule.Catering);

    // Paying a vendor spends money.
    public bool CanPay => _permissions.CanApprove(PermissionModule.Catering)
                          || _permissions.CanAdd(PermissionModule.Catering);

    /// <summary>
    /// Checklist changes do not notify this count, so OpenAsync raises its change notice by hand.
    /// </summary>
    public int DoneTasks => Checklist.Count(c => c.IsDone);

    partial void OnSelectedEventChanged(CateringEventListItemDto? value)
    {
        // Clearing the selection leaves Current and its collections as they were.
        if (value != null) _ = OpenAsync(value.Id);
    }

    partial void OnStaffToAddChanged(CateringStaffDto? value)
    {
        if (value != null)
        {
            // Picking a person copies their stored role and daily wage into the editable fields,
            // which can be changed before adding.
            StaffRole = value.Role;
            StaffWage = value.DailyWage;
        }
    }

    partial void OnCostPayModeChanged(string value) => BankChoice.SetMode(value);

    private async Task LoadListsAsync()
    {
        try
        {
            // Paying someone is a movement of cash or bank.
            if (_accounting != null && BankChoice.Options.Count == 0)
            {
                await BankChoice.LoadAsync(_accounting);
                BankChoice.SetMode(CostPayMode);
            }

            AllStaff.Clear();
            foreach (var s in await _api.GetStaffAsync(false)) AllStaff.Add(s);

            AllItems.Clear();
            foreach (var i in await _api.GetHireItemsAsync(false)) AllItems.Add(i);

            AllVehicles.Clear();
            foreach (var v in await _api.GetVehiclesAsync(false)) AllVehicles.Add(v);

            Suppliers.Clear();
            foreach (var s in await _api.GetSuppliersAsync()) Suppliers.Add(s);

            // Events load last, so if any earlier list fails to load, events are skipped and the
            // single catch reports it.
            await LoadEventsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
    }

    // Open events from two weeks back to six months ahead.
    //
    // Every load reselects the event asked for (or the one already selected); an
    // event that is no longer listed is opened directly. Otherwise the first
    // event from today on is selected.
    [RelayCommand]
    private async Task LoadEventsAsync()
    {
        // For a today of 10 March, this asks for "Open" events dated from 24 February to 10
        // September.
        var list = await _api.GetEventsAsync(DateTime.Today.AddDays(-14), DateTime.Today.AddMonths(6), "Open");
        Events.Clear();
        foreach (var e in list) Events.Add(e);

        // A pending OpenEventId request wins over the current selection.
        var want = OpenEventId ?? SelectedEvent?.Id;
        OpenEventId = null;

        if (want is { } id)
        {
            // An event asked for that falls outside the range, such as one three weeks old, is
            // opened directly and SelectedEvent is left unchanged.
            if (Events.All(e => e.Id != id))
            {
                await OpenAsync(id);
                return;
            }
        }

        // With no wanted id, or no listed match for it, this picks the first event dated today or
        // later; if there is none, SelectedEvent becomes null and the shown event stays loaded.
        SelectedEvent = Events.FirstOrDefault(e => e.Id == want) ?? Events.FirstOrDefault(e => e.EventDate >= DateTime.Today);
    }

    public async Task OpenAsync(int eventId)
    {
        try
        {
            var loaded = await _api.GetResourcesAsync(eventId);
            // Current is set first so HasEvent and IsDispatched update before the collections are
            // refilled.
            Current = loaded;
            Staff.Clear();
            foreach (var s in Current.Staff) Staff.Add(s);
            // For example, two waiters with wages of 1500 and 1200 give a total of 2700.
            StaffTotal = Current.Staff.Sum(s => s.Wage);

            Items.Clear();
            // Items are wrapped so edits to planned and returned counts stay on the row until
            // saved, while row.Dto keeps the loaded values that SavePlanAsync compares against.
            foreach (var i in Current.Items) Items.Add(new CateringItemRow(i));

            Vehicles.Clear();
            foreach (var v in Current.Vehicles) Vehicles.Add(v);

            Costs.Clear();
            foreach (var c in Current.Costs) Costs.Add(c);

            Checklist.Clear();
            foreach (var t in Current.Checklist) Checklist.Add(t);
            // The server's notes replace any unsaved text in DispatchNotes.
            DispatchNotes = Current.DispatchNotes;
            OnPropertyChanged(nameof(DoneTasks));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
    }

    /// <summary>
    /// Shared wrapper for the editing commands: it returns quietly when no event is loaded, blocks
    /// users without add or edit permission, and runs the work with IsBusy set.
    /// </summary>
    private async Task RunAsync(Func<Task> work, string done)
    {
        if (Current == null) return;
        if (!CanEdit)
        {
            StatusMessage = "You don't have permission to change staff and resources.";
            return;
        }

        IsBusy = true;
        try
        {
            await work();
            StatusMessage = done;
            // Reloading after success makes the collections show the server's state; a failed
            // reload is reported by OpenAsync's own catch.
            await OpenAsync(Current.EventId);
        }
        catch (Exception ex)
        {
            // On failure nothing is reloaded and the input fields keep their values, so the user
            // can retry.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task AddStaffAsync()
    {
        if (StaffToAdd == null)
        {
            StatusMessage = "Choose the person.";
            return Task.CompletedTask;
        }
        var staffId = StaffToAdd.Id;
        return RunAsync(async () =>
        {
            await _api.AssignStaffAsync(Current!.EventId, staffId, StaffRole, StaffWage);
            // The choice is cleared only after the call succeeds.
            StaffToAdd = null;
        }, "Added to the event.");
    }

    [RelayCommand]
    private Task RemoveStaffAsync()
        => SelectedStaff == null ? Task.CompletedTask : RunAsync(() => _api.RemoveStaffAsync(SelectedStaff.Id), "Removed from the event.");

    [RelayCommand]
    private Task AddItemAsync()
    {
        // Zero or negative quantities are rejected before any call.
        if (ItemToAdd == null || ItemQty <= 0)
        {
            StatusMessage = "Choose the item and how many.";
            return Task.CompletedTask;
        }
        var itemId = ItemToAdd.Id;
        var qty = ItemQty;
        return RunAsync(async () =>
        {
            await _api.PlanItemAsync(new PlanCateringItemDto(Current!.EventId, itemId, qty, null));
            ItemToAdd = null;
            ItemQty = 0;
        }, "Item planned.");
    }

    // Save the planned quantities that were changed.
    [RelayCommand]
    private Task SavePlanAsync() => RunAsync(async () =>
    {
        // Only rows whose Planned differs from the loaded value are sent, one call per row in
        // order; if a call fails midway, the rows before it stay saved.
        foreach (var row in Items.Where(r => r.Planned != r.Dto.Planned))
            await _api.PlanItemAsync(new PlanCateringItemDto(Current!.EventId, row.Dto.ItemId, row.Planned, null));
    }, "Plan saved.");

    // Send everything out: save the plan first, then issue all that is planned.
    [RelayCommand]
    private Task SendAllAsync() => RunAsync(async () =>
    {
        // Changed quantities are saved first so the issue step works from the latest plan.
        foreach (var row in Items.Where(r => r.Planned != r.Dto.Planned))
            await _api.PlanItemAsync(new PlanCateringItemDto(Current!.EventId, row.Dto.ItemId, row.Planned, null));
        await _api.IssueAllPlannedAsync(Current!.EventId);
    }, "Items sent out.");

    // Count back everything that has gone out -- returned, broken and missing.
    [RelayCommand]
    private Task SaveReturnsAsync() => RunAsync(async () =>
    {
        // Only rows with something issued are counted back; each call sends the row's returned,
        // broken and missing counts and its charge-to-client flag.
        foreach (var row in Items.Where(r => r.Issued > 0))
            await _api.ReturnItemAsync(new ReturnCateringItemDto(row.Dto.Id, row.Returned, row.Broken, row.Missing, row.ChargeToClient, null));
    }, "Returned items counted.");

    [RelayCommand]
    private Task RemoveItemAsync()
        => SelectedItem == null ? Task.CompletedTask : RunAsync(() => _api.RemoveItemAsync(SelectedItem.Dto.Id), "Item removed.");

    [RelayCommand]
    private Task AddVehicleAsync()
    {
        if (VehicleToAdd == null)
        {
            StatusMessage = "Choose the vehicle.";
            return Task.CompletedTask;
        }
        if (Current == null) return Task.CompletedTask;
        DateTime? depart = null;
        if (!string.IsNullOrWhiteSpace(VehicleDepart))
        {
            // Accepts input such as "8:30" or "20:00"; anything else stops with a message before
            // any call.
            if (!TimeSpan.TryParseExact(VehicleDepart.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var t))
            {
                StatusMessage = "Type the times as hours:minutes, e.g. 20:00.";
                return Task.CompletedTask;
            }
            // The parsed time is added to midnight of the event's date, so 20:00 becomes 20:00 on
            // that date.
            depart = Current!.EventDate.Date + t;
        }
        // The vehicle id is captured before RunAsync, while VehicleToAdd still holds the choice.
        var vehicleId = VehicleToAdd.Id;
        return RunAsync(async () =>
        {
            await _api.SaveEventVehicleAsync(new SaveCateringEventVehicleDto(0, Current!.EventId, vehicleId, VehiclePurpose, depart, VehicleTripCost, null));
            VehicleToAdd = null;
            VehicleTripCost = 0;
            VehicleDepart = "";
        }, "Vehicle added.");
    }

    [RelayCommand]
    private Task RemoveVehicleAsync()
        => SelectedVehicle == null ? Task.CompletedTask : RunAsync(() => _api.RemoveEventVehicleAsync(SelectedVehicle.Id), "Vehicle removed.");

    [RelayCommand]
    private Task AddCostAsync() => RunAsync(async () =>
    {
        // The supplier id is optional; the typed vendor name, category, description and amount are
        // sent as they are.
        await _api.SaveEventCostAsync(new SaveCateringEventCostDto(0, Current!.EventId, CostSupplier?.Id, CostVendor,
            CostCategory, CostDescription, CostAmount));
        CostSupplier = null;
        CostVendor = CostDescription = string.Empty;
        CostAmount = 0;
    }, "Vendor cost added.");

    [RelayCommand]
    private Task RemoveCostAsync()
        => SelectedCost == null ? Task.CompletedTask : RunAsync(() => _api.RemoveEventCostAsync(SelectedCost.Id), "Vendor cost removed.");

    [RelayCommand]
    private Task PayCostAsync()
    {
        if (SelectedCost == null)
        {
            StatusMessage = "Choose the vendor cost to pay.";
            return Task.CompletedTask;
        }
        // Paying needs approve or add permission on top of RunAsync's edit check.
        if (!CanPay)
        {
            StatusMessage = "You don't have permission to pay vendors.";
            return Task.CompletedTask;
        }
        var costId = SelectedCost.Id;
        return RunAsync(async () =>
        {
            // The bank id comes from BankChoice for the chosen pay mode, and the user id falls
            // back to 0 when the session has none.
            var paid = await _api.PayEventCostAsync(costId, CostPayMode, BankChoice.IdFor(CostPayMode), _session.UserId ?? 0);
            StatusMessage = paid.PaymentNo;
        }, "Vendor paid.");
    }

    [RelayCommand]
    private async Task ToggleTaskAsync(CateringChecklistItemDto? task)
    {
        // A task passed as the command parameter takes precedence over SelectedTask.
        task ??= SelectedTask;
        if (task == null || Current == null) return;
        try
        {
            // Sends the flipped state with the user's full name, then reloads; this runs outside
            // RunAsync, so no success message is set.
            await _api.SetChecklistItemAsync(task.Id, !task.IsDone, _session.FullName);
            await OpenAsync(Current.EventId);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private Task AddTaskAsync() => RunAsync(async () =>
    {
        await _api.AddChecklistItemAsync(Current!.EventId, NewTaskStage, NewTask);
        NewTask = string.Empty;
    }, "Task added.");

    [RelayCommand]
    private Task RemoveTaskAsync()
        => SelectedTask == null ? Task.CompletedTask : RunAsync(() => _api.RemoveChecklistItemAsync(SelectedTask.Id), "Task removed.");

    /// <summary>
    /// Sends the notes as currently typed, along with the user's full name.
    /// </summary>
    [RelayCommand]
    private Task DispatchAsync() => RunAsync(() => _api.MarkDispatchedAsync(Current!.EventId, _session.FullName, DispatchNotes), "Marked as sent out.");

    // The event's sheet, rendered as a PDF in the chosen print language.
    [RelayCommand]
    private async Task PrintSheetAsync()
    {
        if (Current == null) return;
        try
        {
            // The print language picks the word set from CateringUi.Words and is also passed to
            // the renderer.
            var pdf = await _api.RenderEventSheetAsync(Current.EventId, await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf(pdf, $"{CateringUi.L("UI.CatEventSheet", "Event sheet")} {Current.EventNo}");
        }
        catch (Exception ex) { StatusMessage = $"Could not show the event sheet: {ex.Message}"; }
    }

    /// <summary>
    /// The collections are get-only and refilled in place, so bindings stay attached across loads.
    /// </summary>
    public ObservableCollection<CateringEventListItemDto> Events { get; } = [];
    public ObservableCollection<RetailPOS.Application.DTOs.CateringEventStaffDto> Staff { get; } = [];
    public ObservableCollection<CateringStaffDto> AllStaff { get; } = [];
    public ObservableCollection<CateringItemRow> Items { get; } = [];
    public ObservableCollection<CateringHireItemDto> AllItems { get; } = [];
    public ObservableCollection<CateringEventVehicleDto> Vehicles { get; } = [];
    public ObservableCollection<CateringVehicleDto> AllVehicles { get; } = [];
    public ObservableCollection<CateringEventCostDto> Costs { get; } = [];
    public ObservableCollection<CateringOptionDto> Suppliers { get; } = [];
    public ObservableCollection<CateringChecklistItemDto> Checklist { get; } = [];
}
