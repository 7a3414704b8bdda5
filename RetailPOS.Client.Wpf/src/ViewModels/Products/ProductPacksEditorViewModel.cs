using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

// =============================================================================
//  ProductPacksEditorViewModel
//
//  Editor for the unit sections the business turned ON. A product can be sold
//  in a piece, a pack, a carton, a crate - the structure is whatever the
//  business made it. Each tier is one unit with a factor in base units, so
//  selling a higher tier deducts the right number of base units.
//
//  Every relationship is written out: 1 Pack = 25 Pieces, 1 Carton = 30 Pieces.
//  The base unit always holds 1, and at most four tiers are offered.
//
//  Four sections, every one behind its own feature gate: Packs and units,
//  Unit prices, Sold by weight and Variants (Sizes, Colours, Flavours).
//  Turned off, its section is not shown in this window.
// =============================================================================

namespace RetailPOS.Client.Wpf.ViewModels.Products;

public partial class ProductPacksEditorViewModel : ObservableObject
{
    private readonly IProductUnitApiClient _api;
    private readonly ProductUnitContext _context;
    private int? _productId;
    private int _baseUnitId;
    /// <summary>
    /// False for a standard product (its structure is edited here on its own tab)
    /// and true for a variant (which shares the structure of the product it came
    /// from). A variant's structure is shown read-only and is not saved from here.
    /// </summary>
    [ObservableProperty] private bool isVariant;

    /// <summary>
    /// Free text, e.g. "glass 10 oz", "barrel 50 L", "bag 10 kg".
    /// </summary>
    [ObservableProperty] private string templateName;

    /// <summary>True when this product is sold by weight instead of by a unit.</summary>
    [ObservableProperty] private bool soldByWeight;

    /// <summary>
    /// Weight of the packaging; saved only when the product is sold by weight.
    /// </summary>
    [ObservableProperty] private decimal tareWeight;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private string option1 = string.Empty;

    [ObservableProperty] private string option2 = string.Empty;

    /// <summary>The structure, smallest to largest, e.g. "1 Pack = 25 Pieces".</summary>
    [ObservableProperty] private string structureText;
    public ObservableCollection<PackRowViewModel> Rows { get; } = new();
    public ObservableCollection<ProductVariantDto> VariantRows { get; } = new();
    public ObservableCollection<UnitDto> UnitOptions { get; }

    public ProductPacksEditorViewModel(
        IProductUnitApiClient api,
        ProductUnitContext context,
        ObservableCollection<UnitDto> unitOptions)
    {
        // Clear raises a Reset whose NewItems is null, hence the empty fallback. Every added row
        // gets a handler, so editing a row's unit or factor rebuilds the structure text and flags.
        Rows.CollectionChanged += (_, e) =>
        {
            foreach (object item in e.NewItems ?? Array.Empty<object>())
                ((PackRowViewModel)item).PropertyChanged += (_, _) => RebuildFlags();
        };
        _api = api;
        _context = context;
        UnitOptions = unitOptions;
        _context.Changed += (_, _) => RaiseVisibility();
    }

    public bool ShowPacks => _context.Packs;
    /// <summary>
    /// Prices belong to tiers, so they need the packs section on as well.
    /// </summary>
    public bool ShowPrices => _context.Packs && _context.UnitPrices;
    public bool ShowWeighed => _context.Weighed;

    /// <summary>
    /// Sizes, colours and flavours are options on THIS product. On a variant the
    /// grid would be empty and "Create variants" would produce a duplicate, so it
    /// is offered only on the parent.
    /// </summary>
    public bool ShowVariants => _context.Packs && _context.Variants && _productId is not null && !IsVariant;

    /// <summary>
    /// Prices and variants both require packs, so they need no separate check here.
    /// </summary>
    public bool ShowAnything => ShowPacks || ShowWeighed;

    public bool HasStructure => Rows.Count > 0;
    /// <summary>
    /// The add button needs the base row in place and stays hidden at four tiers.
    /// </summary>
    public bool CanAddRow => Rows.Count > 0 && Rows.Count < 4 && !IsVariant;

    /// <summary>A variant does not carry its own structure, so it is read-only.</summary>
    public bool CanEditRows => !IsVariant;

    /// <summary>Show the "Set up packs" button.</summary>
    public bool NeedsSetup => Rows.Count == 0 && !IsVariant && ShowPacks;

    /// <summary>
    /// These members depend on IsVariant, so bindings have to be told it changed.
    /// </summary>
    partial void OnIsVariantChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditRows));
        OnPropertyChanged(nameof(CanAddRow));
        OnPropertyChanged(nameof(ShowVariants));
        OnPropertyChanged(nameof(NeedsSetup));
    }

    private void RaiseVisibility()
    {
        OnPropertyChanged(nameof(ShowPacks));
        OnPropertyChanged(nameof(ShowPrices));
        OnPropertyChanged(nameof(ShowWeighed));
        OnPropertyChanged(nameof(ShowVariants));
        OnPropertyChanged(nameof(ShowAnything));
        OnPropertyChanged(nameof(NeedsSetup));
    }

    /// <summary>
    /// Commas, semicolons and new lines all separate entries. Blanks are dropped and entries
    /// trimmed, so "S, M;;L" gives S, M and L.
    /// </summary>
    private static string[] Split(string text)
        => text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void RebuildFlags()
    {
        OnPropertyChanged(nameof(HasStructure));
        OnPropertyChanged(nameof(CanAddRow));
        OnPropertyChanged(nameof(NeedsSetup));
        // Assumes the smallest factor is the base row, which Skip(1) drops. For Piece 1, Pack 25
        // and Carton 30 this gives "1 Pack = 25 Piece   1 Carton = 30 Piece" (abbreviations). Rows
        // with no unit yet are left out, and fewer than two rows give null.
        StructureText = Rows.Count < 2
            ? null
            : string.Join("   ", Rows.OrderBy(r => r.Factor)
                .Skip(1)   // the base unit is implied: 1 Piece = 1 Piece
                .Where(r => r.Unit is not null)
                .Select(r => $"1 {r.Unit?.Abbreviation} = {r.Factor:0.######} " +
                             $"{Rows.FirstOrDefault(x => x.IsBase)?.Unit?.Abbreviation}"));
    }

    /// <summary>Load the product's packs, variants and weighed settings.</summary>
    public async Task LoadAsync(int? productId, int baseUnitId)
    {
        _productId = productId;
        _baseUnitId = baseUnitId;
        Rows.Clear();
        VariantRows.Clear();
        // Reset everything before any early return or failed call, so nothing from the previously
        // loaded product lingers.
        IsVariant = false;
        TemplateName = null;
        SoldByWeight = false;
        TareWeight = 0;
        StatusMessage = null;
        RaiseVisibility();

        // Flags are still rebuilt so they match the now-empty rows.
        if (!_context.AnyOn || productId is null) { RebuildFlags(); return; }

        try
        {
            if (_context.Packs)
            {
                var info = await _api.GetPackInfoAsync(productId.Value);
                if (info is not null)
                {
                    IsVariant = info.IsVariant;
                    // The server's base unit replaces the one passed in.
                    _baseUnitId = info.BaseUnitId;
                    // Ordered by factor so the base row (factor 1) comes first, matching the
                    // display order.
                    foreach (var p in info.Packs.OrderBy(p => p.Factor))
                        Rows.Add(new PackRowViewModel
                        {
                            IsBase = p.UnitId == info.BaseUnitId,
                            Unit = UnitOptions.FirstOrDefault(u => u.Id == p.UnitId),
                            Factor = p.Factor,
                            Barcode = p.Barcode,
                            // Each tier carries its own price, so a cashier who selects
                            // "Crate" in the sales grid pays the crate price without that
                            // figure ever being copied onto the product's main screen.
                            RetailPrice = p.RetailPrice,
                            WholesalePrice = p.WholesalePrice,
                            SpecialPrice = p.SpecialPrice,
                            IsDefaultSalesUnit = p.IsDefaultSalesUnit,
                            IsDefaultPurchaseUnit = p.IsDefaultPurchaseUnit,
                            IsVariablePack = p.IsVariablePack,
                        });
                }

                if (_context.Variants)
                {
                    // Sizes, colours and flavours are options on THIS product.
                    foreach (var v in await _api.GetVariantsAsync(productId.Value))
                        VariantRows.Add(v);
                }
            }

            if (_context.Weighed)
            {
                var weighed = await _api.GetWeighedAsync(productId.Value);
                SoldByWeight = weighed.SoldByWeight;
                TareWeight = weighed.TareWeight;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the unit settings: " + ex.Message;
        }

        // Raised again once IsVariant and the rows have settled after loading.
        RaiseVisibility();
        RebuildFlags();
    }

    /// <summary>Seed the base unit once the Unit tab supplies it.</summary>
    public void SetBaseUnit(int baseUnitId)
    {
        // Once a structure exists, its base row owns the base unit and later calls are ignored.
        if (Rows.Count == 0) _baseUnitId = baseUnitId;
    }

    /// <summary>Start the structure with the one compulsory row: the product's base unit.</summary>
    [RelayCommand]
    private void SetUp()
    {
        // Does nothing if a structure already exists or the base unit is still unknown (0).
        if (Rows.Count > 0 || _baseUnitId == 0) return;
        // If the base unit is not among the options, this row has no unit and is dropped at save.
        var piece = UnitOptions.FirstOrDefault(u => u.Id == _baseUnitId);
        Rows.Add(new PackRowViewModel
        {
            IsBase = true,
            Unit = piece,          // 1 Piece = 1 Piece, and it is not editable
            Factor = 1m,
            IsDefaultSalesUnit = true,
        });
        // A lone base row would be no structure, so set-up always yields two rows.
        Rows.Add(NewRow());        // and one row to start the structure
        RebuildFlags();
    }

    /// <summary>A fresh row starts with no unit and a factor of 1.</summary>
    private PackRowViewModel NewRow() => new()
    {
        Factor = 1m,
    };

    [RelayCommand]
    private void AddRow()
    {
        // At most four tiers, and only after set-up has created the base row.
        if (Rows.Count >= 4 || Rows.Count == 0) return;
        Rows.Add(NewRow());
        RebuildFlags();
    }

    [RelayCommand]
    private void RemoveRow(PackRowViewModel row)
    {
        if (row is null || row.IsBase) return;
        Rows.Remove(row);
        // A base row left alone is no structure. Clearing it brings back the "Set up packs"
        // button.
        if (Rows.Count == 1) Rows.Clear();   // the base unit cannot be removed
        RebuildFlags();
    }

    /// <summary>Persist whichever sections are on.</summary>
    public async Task SaveAsync(int productId, int baseUnitId)
    {
        if (!_context.AnyOn) return;

        // Factor-based packaging. Skipped entirely on a variant: those packs
        // belong to the PARENT.
        if (_context.Packs && !IsVariant)
        {
            // The rows actually filled in: a row without a unit is ignored.
            var rows = Rows.Where(r => r.Unit is not null).ToList();
            // Throws before any call to the API, so neither the packs nor the weighed settings are
            // saved.
            if (rows.Count > 0)
            {
                // Every product owns its base unit at factor 1. A structure
                // without it is refused rather than half-saved: deducting
                // "1 Pack" from a product whose base unit is missing would be
                // deducting a piece that was never counted.
                if (rows.All(r => !r.IsBase))
                    throw new InvalidOperationException(
                        "The structure must contain the product's base unit (piece) exactly once, holding 1.");
            }

            // One row, or none, is no structure - so nothing is sent and any
            // packaging already on the product is removed.
            var packs = rows.Count <= 1
                ? new List<ProductPackDto>()
                : rows.Select(r =>
                    {
                        var unitId = r.Unit!.Id;
                        var unitName = r.Unit.Name;
                        var unitAbbreviation = r.Unit.Abbreviation;
                        var sizeCount = 0;
                        // The base row always goes out at factor 1, whatever was typed into it.
                        var factor = r.IsBase ? 1m : r.Factor;
                        // A blank barcode is sent as null and any other is trimmed.
                        var barcode = string.IsNullOrWhiteSpace(r.Barcode) ? null : r.Barcode.Trim();
                        var isDefaultSalesUnit = r.IsDefaultSalesUnit;
                        var isDefaultPurchaseUnit = r.IsDefaultPurchaseUnit;
                        var isVariablablePack = r.IsVariablePack;
                        // Tier prices are sent only while the unit-prices feature is on; otherwise
                        // all three go as null.
                        decimal? retailPrice = _context.UnitPrices ? r.RetailPrice : null;
                        decimal? wholesalePrice = _context.UnitPrices ? r.WholesalePrice : null;
                        decimal? specialPrice = _context.UnitPrices ? r.SpecialPrice : null;
                        return new ProductPackDto(unitId,
                        unitName,
                        unitAbbreviation,
                            sizeCount,
                        factor,
                        barcode,
                        isDefaultSalesUnit,
                        isDefaultPurchaseUnit,
                        isVariablablePack,
                        retailPrice,
                        wholesalePrice,
                        specialPrice);
            }).ToList();
            await _api.SavePacksAsync(productId, packs);
        }

        // Tare is sent only for products sold by weight. With SoldByWeight false and a tare of
        // 0.2, 0 is saved.
        if (_context.Weighed)
            await _api.SaveWeighedAsync(new WeighedProductDto(productId,
                SoldByWeight, SoldByWeight ? TareWeight : 0m));
    }

    /// <summary>
    /// Tells listeners the product list has changed. Variants are products too,
    /// so creating them has to put them in the product grid - otherwise each one
    /// exists on the server but not on the screen.
    /// </summary>
    public event EventHandler ProductsChanged;

    /// <summary>Expand the Size / Colour / Flavour options into variant products.</summary>
    [RelayCommand]
    private async Task CreateVariantsAsync()
    {
        // A product that has not been saved has no id yet.
        if (_productId is not { } id)
        {
            StatusMessage = "Save the product first, then create its variants.";
            return;
        }

        // The first option list is required. The second may be empty.
        var sizes = Split(Option1);
        if (sizes.Length == 0)
        {
            StatusMessage = "Enter at least one size, colour or flavour.";
            return;
        }
        try
        {
            var made = await _api.CreateVariantsAsync(new CreateVariantsDto(
                id,
                (IReadOnlyList<string>)sizes,
                (IReadOnlyList<string>)Split(Option2),
                (IReadOnlyList<string>)null));

            // Reloaded from the server rather than appending the new ones, so existing variants
            // stay listed too.
            VariantRows.Clear();
            foreach (var v in await _api.GetVariantsAsync(id))
                VariantRows.Add(v);

            // Without this the new variants exist on the server but not on the
            // screen.
            if (made.Count > 0) ProductsChanged?.Invoke(this, EventArgs.Empty);

            StatusMessage = made.Count == 0
                ? "Those variants already exist."
                : $"{made.Count} variant(s) created. Each one is a product of its own - set its barcode and opening stock on the product list.";
            // Cleared only on success, so after a failure the typed options remain for another
            // try.
            Option1 = string.Empty;
            Option2 = string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
