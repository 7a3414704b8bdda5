/*
 * Manages the per-fuel-type price screen. InitializeAsync fills the fuel list, and selecting a
 * fuel triggers LoadCoreAsync, which pulls the current price, its history, the open nozzle
 * readings still at another price and, when the routine client is present, head office's upcoming
 * prices. Setting, correcting and deleting a price pass a permission check, then optional cost and
 * approval prompts, and reload the lists afterwards. SplitOpenReadingsCoreAsync closes each open
 * reading at a typed meter value so later sales use the new price. All API work that loads data or
 * changes prices runs through one semaphore, so these calls queue instead of overlapping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Sets the fuel prices per fuel type, edits and deletes them, splits the open nozzle readings
/// at a price change, and lists the upcoming prices head office sent down.
/// </summary>
public partial class FuelPriceViewModel : ObservableObject
{
	private readonly IFuelStationApiClient _fuelApi;
    /// <summary>
    /// Optional; when null, the below-cost check and the upcoming-price list are skipped.
    /// </summary>
    private readonly RetailPOS.Client.Core.ApiClient.IPumpRoutineApiClient? _routine;
    private readonly RetailPOS.Client.Core.ApiClient.IProductApiClient _productApi;
	private readonly PermissionContext _permissions;
	/// <summary>
	/// Optional; when null, prices are saved without a manager approval step.
	/// </summary>
	private readonly RetailPOS.Client.Wpf.Services.IManagerApprovalPrompt? _approval;
    /// <summary>The approval dialogs' Yes/No question; overridable for tests.</summary>
    private readonly Func<string, bool> _confirm;

	public FuelPriceViewModel(IFuelStationApiClient fuelApi, IProductApiClient productApi, PermissionContext permissions, RetailPOS.Client.Wpf.Services.IManagerApprovalPrompt? approval = null, Func<string, bool>? confirm = null, RetailPOS.Client.Core.ApiClient.IPumpRoutineApiClient? routine = null)
	{
        _routine = routine;
        // Without an injected question, the real Yes/No dialog is used.
        _confirm = confirm ?? RetailPOS.Client.Wpf.Services.ConfirmPrompt.Ask;
		_fuelApi = fuelApi;
		_productApi = productApi;
		_permissions = permissions;
		_approval = approval;
		NewEffectiveFrom = DateTime.Now;
		// Exclusive so it waits its turn behind any other in-flight call.
		_ = RunExclusiveAsync(InitializeAsync);
	}

	public ObservableCollection<ProductListItemDto> ProductOptions { get; } = new();
    /// <summary>
    /// Computed from the collection, so LoadCoreAsync raises its change notification by hand after
    /// refilling Upcoming.
    /// </summary>
    public bool HasUpcoming => Upcoming.Count > 0;

    /// <summary>Head office's fuel prices that start in the future.</summary>
    public ObservableCollection<FuelPriceDto> Upcoming { get; } = new();
    public ObservableCollection<FuelPriceDto> PriceHistory { get; } = new();

    [ObservableProperty]
    private ProductListItemDto? selectedProduct;

    [ObservableProperty]
    private decimal currentPrice;

    [ObservableProperty]
    private decimal newPrice;

    [ObservableProperty]
    private DateTime newEffectiveFrom;

    [ObservableProperty]
    private string? statusMessage;

    /// <summary>Runs each data operation of this screen one at a time, so the loaders and button calls never overlap on the shared context.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The gate allows one holder and is not reentrant. Code already inside an exclusive
        // operation must call the core methods directly, because calling a RunExclusiveAsync
        // wrapper from there would wait on itself.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>Loads a fuel price into the fields for editing.</summary>
    [RelayCommand]
    private void EditPrice(FuelPriceDto? price)
    {
        if (price is null)
        {
            return;
        }

        // Checked before any field changes, so a user without edit rights never enters edit mode.
        if (!_permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.FuelPrice))
        {
            StatusMessage = "You don't have permission to change fuel prices.";
            return;
        }

        EditingPriceId = price.Id;
        NewPrice = price.PricePerLiter;
        NewEffectiveFrom = price.EffectiveFrom.Date;
        // Written as HH:mm so SetPriceCoreAsync's TimeSpan.TryParse reads it back to the same time
        // of day.
        NewEffectiveTime = price.EffectiveFrom.ToString("HH:mm");
        StatusMessage = $"Editing the price of {price.EffectiveFrom:g} - change it and press Set Price, or Cancel edit.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingPriceId = null;
        NewPrice = 0m;
        // Resets the date and time to now, so the next new price defaults to starting immediately.
        NewEffectiveFrom = DateTime.Now;
        NewEffectiveTime = DateTime.Now.ToString("HH:mm");
        StatusMessage = null;
    }

    /// <summary>Deletes a price after confirmation and reports how many unsettled readings were repriced.</summary>
    [RelayCommand]
    private Task DeletePriceAsync(FuelPriceDto? price) => RunExclusiveAsync(async () =>
    {
        if (price is null)
        {
            return;
        }

        if (!_permissions.CanDelete(RetailPOS.Domain.Enums.PermissionModule.FuelPrice))
        {
            StatusMessage = "You don't have permission to change fuel prices.";
            return;
        }

        if (!_confirm($"Delete the price {price.PricePerLiter:N2} from {price.EffectiveFrom:g}?"))
        {
            return;
        }

        try
        {
            var repriced = await _fuelApi.DeleteFuelPriceAsync(price.Id);
            // Leaves edit mode if the deleted price was being edited, so a later Set Price does
            // not try to update a price id that is gone.
            if (EditingPriceId == price.Id)
            {
                CancelEdit();
            }
            // Called directly rather than through LoadAsync, because this code already holds the
            // gate.
            await LoadCoreAsync();
            StatusMessage = $"Price deleted. Unsettled nozzle readings repriced: {repriced}.";
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    });

    /// <summary>The unsettled nozzle readings of the selected fuel's pumps - the split fields.</summary>
    [ObservableProperty]
    private bool hasOpenReadings;

    public ObservableCollection<PriceSplitRow> OpenReadings { get; } = new();

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsEditing))]
	private int? editingPriceId;
	public bool IsEditing => EditingPriceId is not null;

	/// <summary>The time of day the new price starts, as HH:mm.</summary>
	[ObservableProperty]
	private string newEffectiveTime = DateTime.Now.ToString("HH:mm");

	private async Task LoadOpenReadingsAsync()
	{
		// Cleared first, so a missing product or a failed call further down never leaves another
		// fuel's rows on screen.
		OpenReadings.Clear();
		if (SelectedProduct is null)
		{
			HasOpenReadings = false;
			return;
		}

		// The nozzles belonging to this fuel type (all its tanks), each with its open reading.
		var tanks = await _fuelApi.GetTanksAsync();
		var tankIds = tanks.Where(t => t.ProductId == SelectedProduct.Id).Select(t => t.Id).ToHashSet();
		var nozzles = await _fuelApi.GetNozzlesAsync();
		foreach (var nozzle in nozzles.Where(n => tankIds.Contains(n.TankId)))
		{
			var open = await _fuelApi.GetOpenReadingForNozzleAsync(nozzle.Id);
			// Only readings still priced differently from the current price need splitting. With a
			// current price of 1.50, a reading opened at 1.45 is listed and one at 1.50 is
			// skipped.
			if (open is not null && open.UnitPriceAtReading != CurrentPrice)
			{
				OpenReadings.Add(new PriceSplitRow(
					open.Id, $"{nozzle.PumpName} / {nozzle.NozzleNumber}", open.OpeningReading, open.UnitPriceAtReading));
			}
		}

		// Reflects the final count, so a fuel with no tanks, no nozzles or only up-to-date
		// readings hides the split fields.
		HasOpenReadings = OpenReadings.Count > 0;
	}

	[RelayCommand]
	private Task SplitOpenReadingsAsync() => RunExclusiveAsync(SplitOpenReadingsCoreAsync);

	private async Task SplitOpenReadingsCoreAsync()
	{
		if (!_permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.FuelPrice))
		{
			StatusMessage = "You don't have permission to change fuel prices.";
			return;
		}

		var split = 0;
		// Rows are split in order. The loop stops at the first bad or failed row; the splits done
		// before it stay done and leave the list, so a retry only covers the rest.
		foreach (var row in OpenReadings.ToList())
		{
			// A blank row is not split and is not counted, so the user may split only some nozzles
			// in a pass.
			if (string.IsNullOrWhiteSpace(row.MeterNowText))
			{
				continue;
			}

			// The meter can't run backwards. With an opening of 1200.00, typing 1150 stops here
			// and names the nozzle, while 1250 goes on to the split call.
			if (!decimal.TryParse(row.MeterNowText, out var meterNow) || meterNow < row.OpeningReading)
			{
				StatusMessage = $"{row.NozzleName}: enter the meter reading now (at least {row.OpeningReading:N2}).";
				return;
			}

			try
			{
				await _fuelApi.SplitReadingForPriceChangeAsync(row.ReadingId, meterNow);
				split++;
				// Removing from OpenReadings is possible inside the loop because it walks a ToList
				// copy.
				OpenReadings.Remove(row);
				HasOpenReadings = OpenReadings.Count > 0;
			}
			catch (Exception ex)
			{
				StatusMessage = $"{row.NozzleName}: {ex.Message}";
				return;
			}
		}

		// Zero means every row was blank or the list was empty, since a bad or failed row has
		// already returned above.
		StatusMessage = split == 0
			? "Type the meter reading for each nozzle first."
			: $"{split} nozzle reading(s) split - fuel from now on is sold at the new price.";
		try
		{
			// Reloads from the server, so readings split elsewhere or still waiting are shown as
			// they are now.
			await LoadOpenReadingsAsync();
		}
		catch (Exception ex)
		{
			// Keeps the split result in front of the reload error instead of replacing it.
			StatusMessage = $"{StatusMessage} Could not reload open readings: {ex.Message}";
		}
	}

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
	{
		try
		{
			var products = await _productApi.SearchAsync(null, null, null, CancellationToken.None);
			var tanks = await _fuelApi.GetTanksAsync();
			var tankProductIds = tanks.Select(t => t.ProductId).ToHashSet();
			// A fuel product is one stocked in some tank or whose category is named Fuel, compared
			// ignoring case.
			var fuelProducts = products
				.Where(p => tankProductIds.Contains(p.Id) || p.CategoryName.Equals("Fuel", StringComparison.OrdinalIgnoreCase))
				.ToList();

			ProductOptions.Clear();
			// When nothing qualifies as fuel, every product is offered instead, so the list is not
			// empty while products exist.
			foreach (var product in fuelProducts.Count > 0 ? fuelProducts : products)
			{
				ProductOptions.Add(product);
			}

			// Setting this raises OnSelectedProductChanged, whose queued load only starts after
			// this initialization releases the gate.
			SelectedProduct = ProductOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this screen: " + ex.Message + " - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        try
        {
            var price = await _fuelApi.GetCurrentFuelPriceAsync(SelectedProduct.Id);
            CurrentPrice = price;

            var history = await _fuelApi.GetFuelPriceHistoryAsync(SelectedProduct.Id);
            PriceHistory.Clear();
            foreach (var p in history)
            {
                PriceHistory.Add(p);
            }

            // Needs the CurrentPrice set above, because LoadOpenReadingsAsync compares each
            // reading against it.
            await LoadOpenReadingsAsync();

            // The upcoming prices head office sent.
            if (_routine is not null)
            {
                Upcoming.Clear();
                foreach (var p in await _routine.GetUpcomingPricesAsync())
                {
                    Upcoming.Add(p);
                }

                OnPropertyChanged(nameof(HasUpcoming));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this fuel type's price info: {ex.Message}";
        }
    }

    /// <summary>
    /// Saves a new price, or corrects the selected one while editing, then reloads the lists.
    /// </summary>
    [RelayCommand]
    private Task SetPriceAsync() => RunExclusiveAsync(SetPriceCoreAsync);

    private async Task SetPriceCoreAsync()
    {
        if (!_permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.FuelPrice))
        {
            StatusMessage = "You don't have permission to change fuel prices.";
            return;
        }

        if (SelectedProduct is null || NewPrice <= 0)
        {
            StatusMessage = "Select a fuel type and enter a price greater than zero.";
            return;
        }

        // Rejects any time outside one day. For example "1.02:00" parses to 26 hours and "-01:00"
        // to minus one hour, and both stop here.
        if (!TimeSpan.TryParse(NewEffectiveTime, out var startsAt) || startsAt < TimeSpan.Zero || startsAt >= TimeSpan.FromDays(1))
        {
            StatusMessage = "Enter the time the price starts as HH:mm, for example 00:00.";
            return;
        }

        // Only the date part of the picked value is kept and the typed time is added to it, so a
        // picked day plus 07:30 means that day at 07:30.
        var effectiveFrom = NewEffectiveFrom.Date + startsAt;
        // A price below the last delivery's fuel cost asks first.
        if (_routine is not null && await _routine.GetLastFuelCostAsync(SelectedProduct.Id) is { } last && NewPrice < last
            && !_confirm($"{SelectedProduct.Name}: {NewPrice:N2} is below the last delivery's cost ({last:N2} per liter). Set it anyway?"))
        {
            return;
        }

        // A price change needs manager approval.
        if (_approval is not null
            && !await _approval.ApproveAsync($"{SelectedProduct.Name}: new price {NewPrice:N2} from {effectiveFrom:g}"))
        {
            StatusMessage = "Not approved.";
            return;
        }

        // While editing, the chosen price is corrected in place and no new price row is added.
        if (EditingPriceId is { } editId)
        {
            try
            {
                var repriced = await _fuelApi.UpdateFuelPriceAsync(
                    new UpdateFuelPriceDto(editId, NewPrice, effectiveFrom));
                // Edit mode is cleared before reloading, so the fields return to new-price
                // defaults.
                CancelEdit();
                await LoadCoreAsync();
                StatusMessage = $"Price corrected. Unsettled nozzle readings repriced: {repriced}.";
            }
            catch (Exception ex)
            {
                StatusMessage = UserMessage.From(ex);
            }

            return;
        }

        try
        {
            var warnings = await _fuelApi.SetFuelPriceAsync(
                new SetFuelPriceDto(SelectedProduct.Id, NewPrice, effectiveFrom));
            // Clearing the price means pressing Set Price again fails the greater-than-zero check,
            // so the same price is not saved twice.
            NewPrice = 0m;
            await LoadCoreAsync();
            // A price that starts later gets a reminder to come back. For one that starts now, any
            // warnings from the server mean open readings need splitting.
            StatusMessage = effectiveFrom > DateTime.Now
                ? $"Price saved - it starts at {effectiveFrom:g}. Come back then to split the open nozzle readings."
                : warnings.Count == 0
                    ? "Price updated."
                    : "Price updated. Type each nozzle's meter reading now under \"Open readings at the old price\" and press Split, so fuel from now on is sold at the new price.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    /// <summary>Prints today's price board: each fuel's name and current price.</summary>
    [RelayCommand]
    private async Task PrintBoardAsync()
    {
        // Each row is a fuel name and its current price formatted N2, fetched one product at a
        // time in list order.
        var rows = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>>();
        foreach (var p in ProductOptions)
        {
            rows.Add(new[] { p.Name, (await _fuelApi.GetCurrentFuelPriceAsync(p.Id)).ToString("N2") });
        }

        SimplePrint.Board(
            string.Format(LocalizationService.Current?["FuelPrice.BoardTitle"] ?? "Today's prices - {0}", DateTime.Today.ToString("dd-MMM-yyyy")),
            rows);
    }

    /// <summary>Prints the open readings as the manager's price-change sheet, with localized labels; the manager writes the meter readings on it, then types them.</summary>
    [RelayCommand]
    private void PrintChangeSheet()
    {
        var loc = RetailPOS.Client.Wpf.Services.LocalizationService.Current;
        // Uses the fallback text when localization is missing or returns null for a key.
        string L(string k, string f) => loc?[k] ?? f;
        RetailPOS.Client.Wpf.Services.SimplePrint.Table(
            string.Format(L("FuelPrice.ChangeSheetTitle", "Price change sheet - {0}"), DateTime.Now.ToString("g")),
            new[] { L("ShiftFix.ColNozzle", "Nozzle"), L("NozzleStep.ColOpening", "Opening"), L("FuelPrice.OldPrice", "Old price"), L("FuelPrice.MeterNow", "Meter now"), L("Label.Liters", "Liters") },
            OpenReadings.Select(r => (IReadOnlyList<string>)new[] { r.NozzleName, r.OpeningReading.ToString("N2"), r.OldPrice.ToString("N2"), "", "" }).ToList(),
            footer: L("DaySheet.BlankFooter", ""));
    }

    /// <summary>
    /// Queued behind the gate, not awaited, so a change made during another operation loads once
    /// that operation finishes.
    /// </summary>
    partial void OnSelectedProductChanged(ProductListItemDto? value) => _ = RunExclusiveAsync(LoadCoreAsync);
}
