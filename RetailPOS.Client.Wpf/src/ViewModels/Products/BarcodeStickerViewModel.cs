/*
 * Holds the state of the barcode sticker screen. That state is a queue of products with a copy
 * count each, the printer and print offsets from this terminal's assignments, the label size and
 * the fields a sticker shows. The constructor fills the printer list, then starts
 * LoadSettingsAsync without awaiting it to read the stored size and business name. Later changes
 * to the size are written back through SaveSetting. SearchAsync and AddToQueue fill the queue,
 * DesignLayout replaces the custom layout, and ValidateReadyToPrint is checked before the view
 * prints.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Barcoding;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

/// <summary>
/// Barcode sticker printing: products are searched into a queue (copies and dates per line),
/// the label size and content are chosen here, and the view draws and prints the stickers.
/// The size is kept in the "BarcodeSticker.*" settings, which the lab label printer reads too.
/// </summary>
public partial class BarcodeStickerViewModel : ObservableObject
{
    private const string SizeNameKey = "BarcodeSticker.SizeName";
    private const string CustomWidthKey = "BarcodeSticker.CustomWidthMm";
    private const string CustomHeightKey = "BarcodeSticker.CustomHeightMm";

    private readonly IProductApiClient _productApi;
    private readonly ISystemSettingsApiClient _settings;
    private readonly ILocalPrinterSettingsService _printers;
    /// <summary>
    /// Set for the whole of LoadSettingsAsync, so the size-changed handlers that fire while stored
    /// values are applied do not save those values straight back.
    /// </summary>
    private bool _loadingSettings;

    public ObservableCollection<StickerQueueItem> Queue { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    public ObservableCollection<string> Printers { get; } = new();
    public IReadOnlyList<StickerSize> Sizes => StickerSize.Presets;

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private StickerQueueItem? selectedQueueItem;
    [ObservableProperty] private string? selectedPrinter;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveSize), nameof(IsCustomSize))] private StickerSize selectedSize = StickerSize.Presets[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveSize))] private double customWidthMm = 50;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveSize))] private double customHeightMm = 25;
    [ObservableProperty] private double printOffsetXMm;
    [ObservableProperty] private double printOffsetYMm;

    [ObservableProperty] private bool showProductName = true;
    [ObservableProperty] private bool showBarcodeText = true;
    [ObservableProperty] private bool showPrice = true;
    [ObservableProperty] private bool showExpiryDate;
    [ObservableProperty] private bool showManufacturingDate;
    [ObservableProperty] private bool showCompanyName;
    [ObservableProperty] private string companyName = string.Empty;

    [ObservableProperty] private bool useCustomLayout;
    [ObservableProperty] private List<StickerLayoutElement> customLayout = new();

    [ObservableProperty] private string? statusMessage;

    public bool IsCustomSize => SelectedSize.IsCustom;

    /// <summary>The label size printed: the chosen preset, or the typed size for "Custom".</summary>
    public StickerSize EffectiveSize => SelectedSize.IsCustom
        ? new StickerSize(StickerSize.CustomName, CustomWidthMm, CustomHeightMm)
        : SelectedSize;

    /// <summary>
    /// The number of stickers to print is the sum of copies over all lines: lines of 3 and 2 copies
    /// give 5, and an empty queue gives 0.
    /// </summary>
    public int TotalLabelCount => Queue.Sum(q => q.Copies);

    public BarcodeStickerViewModel(IProductApiClient productApi, ISystemSettingsApiClient settings,
        ILocalPrinterSettingsService printers)
    {
        _productApi = productApi;
        _settings = settings;
        _printers = printers;
        Queue.CollectionChanged += OnQueueChanged;

        try
        {
            foreach (var name in _printers.GetInstalledPrinterNames()) Printers.Add(name);
            var assignments = _printers.GetAssignments();
            // The assigned sticker printer is used first; with none assigned, the first installed
            // printer is picked, or null when none are installed.
            SelectedPrinter = assignments.StickerPrinterName ?? Printers.FirstOrDefault();
            PrintOffsetXMm = assignments.StickerOffsetXMm;
            PrintOffsetYMm = assignments.StickerOffsetYMm;
        }
        catch (Exception ex)
        {
            StatusMessage = "Printers could not be listed: " + ex.Message;
        }

        // Not awaited, so the screen starts with the first preset and a 50 x 25 custom size, and
        // the stored values replace these when the reads complete; a failed read only sets
        // StatusMessage.
        _ = LoadSettingsAsync();
    }

    /// <summary>
    /// Each newly queued item gets a handler that re-announces the total on any of its property
    /// changes; a Clear reports no new items, so only the total is re-announced.
    /// </summary>
    private void OnQueueChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Copies changes on a line change the total as well.
        foreach (StickerQueueItem item in e.NewItems ?? Array.Empty<StickerQueueItem>())
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TotalLabelCount));
        OnPropertyChanged(nameof(TotalLabelCount));
    }

    private async Task LoadSettingsAsync()
    {
        _loadingSettings = true;
        try
        {
            var name = await _settings.GetValueAsync(SizeNameKey);
            // A stored name that matches no preset, or no stored name at all, falls back to the
            // first preset.
            SelectedSize = StickerSize.Presets.FirstOrDefault(p => p.Name == name) ?? StickerSize.Presets[0];
            // Parsing uses the invariant culture, the same one the change handlers write with, so
            // "50.5" reads back as 50.5 even where the culture uses a decimal comma; a missing or
            // unparsable value keeps the current size.
            if (double.TryParse(await _settings.GetValueAsync(CustomWidthKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var w)) CustomWidthMm = w;
            if (double.TryParse(await _settings.GetValueAsync(CustomHeightKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) CustomHeightMm = h;
            CompanyName = await _settings.GetValueAsync("General.BusinessName") ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Sticker settings could not be read: " + ex.Message;
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    /// <summary>
    /// Each change is saved at once; only the preset name is stored for the preset, so a custom
    /// size survives through its separate width and height keys.
    /// </summary>
    partial void OnSelectedSizeChanged(StickerSize value) => SaveSetting(SizeNameKey, value.Name);
    partial void OnCustomWidthMmChanged(double value) => SaveSetting(CustomWidthKey, value.ToString(CultureInfo.InvariantCulture));
    partial void OnCustomHeightMmChanged(double value) => SaveSetting(CustomHeightKey, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Declared async void because the property-change partial methods call it; a failed save is
    /// caught here and shown in the status line.
    /// </summary>
    private async void SaveSetting(string key, string value)
    {
        // Values applied while reading the settings are not written back.
        if (_loadingSettings) return;
        try { await _settings.SetValueAsync(key, value); }
        catch (Exception ex) { StatusMessage = "Could not save the sticker size: " + ex.Message; }
    }

    /// <summary>
    /// Looks the typed code or name up: a single match goes straight into the queue (a scanned
    /// barcode), several are listed to pick from.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        var query = SearchText.Trim();
        if (query.Length == 0) return;
        try
        {
            var hits = await _productApi.SearchAsync(query, maxResults: 50);
            SearchResults.Clear();
            // A barcode or product code equal to the query, ignoring case, counts as an exact hit.
            var exact = hits.Where(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(p.Code, query, StringComparison.OrdinalIgnoreCase)).ToList();
            // Three hits with one exact barcode match queue that product, and a single hit is
            // queued even when it is not exact; two exact matches list every hit to pick from.
            // After a direct add the results list stays empty.
            if (exact.Count == 1 || hits.Count == 1)
            {
                AddToQueue(exact.Count == 1 ? exact[0] : hits[0]);
                SearchText = string.Empty;
                return;
            }

            foreach (var p in hits) SearchResults.Add(p);
            StatusMessage = hits.Count == 0 ? $"No product matches \"{query}\"." : $"{hits.Count} products found.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Search failed: " + ex.Message;
        }
    }

    /// <summary>Adds a product to the queue, or one more copy when it is already there.</summary>
    [RelayCommand]
    private void AddToQueue(ProductListItemDto? product)
    {
        if (product is null) return;
        if (string.IsNullOrWhiteSpace(product.Barcode))
        {
            StatusMessage = $"{product.Name} has no barcode to print.";
            return;
        }

        // Products are matched by Id, so adding the same product again raises the copies on its
        // line instead of adding a second line.
        var existing = Queue.FirstOrDefault(q => q.Product.Id == product.Id);
        if (existing is not null) existing.Copies++;
        else Queue.Add(new StickerQueueItem(product));
        StatusMessage = $"{product.Name} queued.";
    }

    [RelayCommand]
    private void RemoveFromQueue(StickerQueueItem? item)
    {
        if (item is not null) Queue.Remove(item);
    }

    [RelayCommand]
    private void ClearQueue() => Queue.Clear();

    /// <summary>Opens the layout designer on the current size and layout; OK keeps its result.</summary>
    [RelayCommand]
    private void DesignLayout()
    {
        // The designer receives the effective size, the current layout, this view model and the
        // first queued item, or null when the queue is empty.
        var designer = new Views.Products.StickerLayoutDesignerWindow(EffectiveSize, CustomLayout, this, Queue.FirstOrDefault())
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        if (designer.ShowDialog() != true) return;
        CustomLayout = designer.ResultLayout;
        // A designer result with no elements turns the custom layout off.
        UseCustomLayout = CustomLayout.Count > 0;
    }

    /// <summary>
    /// True when there is something to print, a printer to print on and a usable label size;
    /// otherwise says what is missing.
    /// </summary>
    public bool ValidateReadyToPrint()
    {
        // A queue whose lines all have zero copies is treated the same as an empty one.
        if (Queue.Count == 0 || TotalLabelCount <= 0)
        {
            StatusMessage = "Add products to the queue first.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(SelectedPrinter))
        {
            StatusMessage = "Choose the sticker printer.";
            return false;
        }
        // Both sides must exceed 5 mm: a 5 x 25 label is refused, while 5.5 x 25 passes.
        if (EffectiveSize.WidthMm <= 5 || EffectiveSize.HeightMm <= 5)
        {
            StatusMessage = "The label must be larger than 5 x 5 mm.";
            return false;
        }
        return true;
    }
}
