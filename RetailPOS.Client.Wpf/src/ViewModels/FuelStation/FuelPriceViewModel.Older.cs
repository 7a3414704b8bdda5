/*
 * Manages fuel prices: it lists fuel products and shows the selected one's current price, its
 * price history and its open nozzle readings still at another unit price. It also sets a new
 * price, with an optional manager approval prompt. Every load and save runs through
 * RunExclusiveAsync, a one-slot semaphore, so construction, selection changes and commands run one
 * at a time. Core methods call each other directly because they already hold the gate. After a
 * price change, the manager types each nozzle's current meter into a PriceSplitRow, and the split
 * command asks the server to split each reading at that value.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

// One open nozzle reading at the old price, with the meter value the
// manager types to split it.
public partial class PriceSplitRow : ObservableObject
{
    public PriceSplitRow(int readingId, string nozzleName, decimal openingReading, decimal oldPrice)
    {
        ReadingId = readingId;
        NozzleName = nozzleName;
        OpeningReading = openingReading;
        OldPrice = oldPrice;
    }

    public int ReadingId { get; }
    public string NozzleName { get; }
    public decimal OpeningReading { get; }
    public decimal OldPrice { get; }
    /// <summary>
    /// Free text from the input; it is parsed only when splitting, and blank means the row is
    /// skipped.
    /// </summary>
    [ObservableProperty] private string meterNowText = string.Empty;
}

public partial class FuelPriceViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IProductApiClient _productApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// When null, prices are saved without any approval prompt.
    /// </summary>
    private readonly IManagerApprovalPrompt? _approval;

    public ObservableCollection<ProductListItemDto> ProductOptions { get; } = new();
    public ObservableCollection<PriceSplitRow> OpenReadings { get; } = new();
    public ObservableCollection<FuelPriceDto> PriceHistory { get; } = new();

    /// <summary>
    /// Recomputed by hand after each change to OpenReadings.
    /// </summary>
    [ObservableProperty] private bool hasOpenReadings;

    [ObservableProperty]
    private ProductListItemDto? selectedProduct;
    [ObservableProperty] private decimal currentPrice;
    [ObservableProperty] private decimal newPrice;
    [ObservableProperty] private DateTime newEffectiveFrom;
    /// <summary>
    /// Evaluated at construction as the current local time in 24-hour form, such as "14:05".
    /// </summary>
    [ObservableProperty] private string newEffectiveTime = DateTime.Now.ToString("HH:mm");
    [ObservableProperty] private string? statusMessage;

    public FuelPriceViewModel(
        IFuelStationApiClient fuelApi,
        IProductApiClient productApi,
        PermissionContext permissions,
        IManagerApprovalPrompt? approval = null)
    {
        _fuelApi = fuelApi;
        _productApi = productApi;
        _permissions = permissions;
        _approval = approval;

        // Only the date part is used when saving; the time comes from NewEffectiveTime.
        NewEffectiveFrom = DateTime.Now;
        _ = RunExclusiveAsync(InitializeAsync);
    }

    // Open nozzle readings of the selected fuel type that are still priced
    // differently from its current price.
    private async Task LoadOpenReadingsAsync()
    {
        // Cleared even with no product selected, so HasOpenReadings ends up false.
        OpenReadings.Clear();
        if (SelectedProduct is not null)
        {
            var tanks = await _fuelApi.GetTanksAsync();
            // Nozzles belong to tanks and tanks to products, so nozzles are matched through this
            // set of tank ids.
            var tanksForProduct = tanks
                .Where(t => t.ProductId == SelectedProduct.Id)
                .Select(t => t.Id)
                .ToHashSet();

            var nozzles = await _fuelApi.GetNozzlesAsync();
            foreach (var nozzle in nozzles.Where(n => tanksForProduct.Contains(n.TankId)))
            {
                // One request per matching nozzle, made one after another; null means the nozzle
                // has no open reading.
                var reading = await _fuelApi.GetOpenReadingForNozzleAsync(nozzle.Id);
                // Compares against CurrentPrice, so CurrentPrice must already be loaded for the
                // selected product, as LoadCoreAsync does first.
                if (reading is not null && reading.UnitPriceAtReading != CurrentPrice)
                {
                    OpenReadings.Add(new PriceSplitRow(
                        reading.Id,
                        $"{nozzle.PumpName} / {nozzle.NozzleNumber}",
                        reading.OpeningReading,
                        reading.UnitPriceAtReading));
                }
            }
        }

        HasOpenReadings = OpenReadings.Count > 0;
    }

    [RelayCommand]
    private Task SplitOpenReadingsAsync() => RunExclusiveAsync(SplitOpenReadingsCoreAsync);

    private async Task SplitOpenReadingsCoreAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to change fuel prices.";
            return;
        }

        // Rows without a typed meter reading are skipped.
        var split = 0;
        // A copy is iterated because rows are removed from OpenReadings inside the loop.
        foreach (var row in OpenReadings.ToList())
        {
            if (string.IsNullOrWhiteSpace(row.MeterNowText)) continue;
            // Uses the current culture; a reading equal to the opening passes, but opening 1200.50
            // with 1199 typed stops here, leaving earlier rows already split.
            if (!decimal.TryParse(row.MeterNowText, out var meterNow) || meterNow < row.OpeningReading)
            {
                StatusMessage = $"{row.NozzleName}: enter the meter reading now (at least {row.OpeningReading:N2}).";
                return;
            }

            try
            {
                // Rows already split stay split if a later row fails; they are taken off the list
                // as they go, so a retry only covers the rest.
                await _fuelApi.SplitReadingForPriceChangeAsync(row.ReadingId, meterNow);
                split++;
                OpenReadings.Remove(row);
                HasOpenReadings = OpenReadings.Count > 0;
            }
            catch (Exception ex)
            {
                StatusMessage = $"{row.NozzleName}: {ex.Message}";
                return;
            }
        }

        // Zero also covers an empty list, not only rows left blank.
        StatusMessage = split == 0
            ? "Type the meter reading for each nozzle first."
            : $"{split} nozzle reading(s) split - fuel from now on is sold at the new price.";
        try
        {
            // Called directly since the gate is already held; rows still priced differently
            // reappear.
            await LoadOpenReadingsAsync();
        }
        catch (Exception ex)
        {
            // Appends to the split result so that message isn't lost.
            StatusMessage = $"{StatusMessage} Could not reload open readings: {ex.Message}";
        }
    }

    /// <summary>
    /// Queued behind the gate rather than awaited; when set during InitializeAsync it runs only
    /// after initialization releases the gate.
    /// </summary>
    partial void OnSelectedProductChanged(ProductListItemDto? value) => _ = RunExclusiveAsync(LoadCoreAsync);

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(InitializeAsync);

    // Lists the Fuel category's products and selects the first one. Any
    // failure is reported in the status message.
    private async Task InitializeAsync()
    {
        try
        {
            var all = await _productApi.SearchAsync();
            // Category names match case-insensitively, so "fuel" and "FUEL" both count.
            var fuel = all
                .Where(p => p.CategoryName.Equals("Fuel", StringComparison.OrdinalIgnoreCase))
                .ToList();

            ProductOptions.Clear();
            // Fall back to the whole catalog so the screen is never empty
            // for a shop with no Fuel category yet.
            foreach (var product in fuel.Count > 0 ? fuel : all)
                ProductOptions.Add(product);

            // Triggers OnSelectedProductChanged; null when the catalog is empty, and the load then
            // returns early.
            SelectedProduct = ProductOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this screen: {ex.Message} - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    // Ungated body; callers already inside the gate call it directly.
    private async Task LoadCoreAsync()
    {
        if (SelectedProduct is null) return;

        try
        {
            var price = await _fuelApi.GetCurrentFuelPriceAsync(SelectedProduct.Id);
            // Set before LoadOpenReadingsAsync, which compares readings against it.
            CurrentPrice = price;

            var history = await _fuelApi.GetFuelPriceHistoryAsync(SelectedProduct.Id);

            // If the history fetch fails, CurrentPrice is already updated but the old history
            // stays.
            PriceHistory.Clear();
            foreach (var entry in history) PriceHistory.Add(entry);

            await LoadOpenReadingsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this fuel type's price info: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SetPriceAsync() => RunExclusiveAsync(SetPriceCoreAsync);

    private async Task SetPriceCoreAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to change fuel prices.";
            return;
        }
        if (SelectedProduct is null || NewPrice <= 0)
        {
            StatusMessage = "Select a fuel type and enter a price greater than zero.";
            return;
        }
        // TryParse also accepts forms such as "7" (seven days) or "-01:00", which the range check
        // rejects; "06:30" gives 6 h 30 min.
        if (!TimeSpan.TryParse(NewEffectiveTime, out var effectiveTime) ||
            effectiveTime < TimeSpan.Zero || effectiveTime >= TimeSpan.FromDays(1))
        {
            StatusMessage = "Enter the time the price starts as HH:mm, for example 00:00.";
            return;
        }
        // Date drops any time on the chosen day, so with "06:30" the price starts at 06:30 that
        // day.
        var effectiveFrom = NewEffectiveFrom.Date + effectiveTime;

        // Declining the prompt stops before any save.
        if (_approval is not null && !await _approval.ApproveAsync(
                $"{SelectedProduct.Name}: new price {NewPrice:N2} from {effectiveFrom:g}"))
        {
            StatusMessage = "Not approved.";
            return;
        }

        try
        {
            var warnings = await _fuelApi.SetFuelPriceAsync(new(SelectedProduct.Id, NewPrice, effectiveFrom));
            // Clears the entry after a save; LoadCoreAsync is called directly because the gate is
            // held, and it refreshes price, history and open readings.
            NewPrice = 0;
            await LoadCoreAsync();

            // A future start asks to split later; otherwise server warnings decide whether the
            // manager is told to split the open readings now.
            StatusMessage = effectiveFrom > DateTime.Now
                ? $"Price saved - it starts at {effectiveFrom:g}. Come back then to split the open nozzle readings."
                : warnings.Count == 0
                    ? "Price updated."
                    : "Price updated. Type each nozzle's meter reading now under "
                      + "\"Open readings at the old price\" and press Split, so fuel from now on "
                      + "is sold at the new price.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    // Serializes every load and save in this view model, so overlapping
    // operations run one at a time instead of concurrently.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Not reentrant: an operation that awaits RunExclusiveAsync again would wait on itself
    /// forever. Exceptions from the operation reach the caller.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so a failing operation doesn't leave later loads and saves
            // waiting.
            _dbGate.Release();
        }
    }
}
