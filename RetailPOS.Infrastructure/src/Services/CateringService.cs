using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public const string SettingPrefix = "Catering.";

    private readonly RetailPosDbContext _db;
    private readonly ICustomerService _customers;
    private readonly IWhatsAppService? _whatsApp;
    private readonly ISalesService? _sales;
    private readonly IProductService? _products;
    private readonly IStockAdjustmentService? _stockAdjustments;
    private readonly IStockService? _stock;

    public const string DefaultChecklist =
        "Kitchen|Ingredients issued to the kitchen\n" +
        "Kitchen|Degs and cooking gas ready\n" +
        "Kitchen|Food tasted and approved\n" +
        "Dispatch|Crockery and cutlery loaded\n" +
        "Dispatch|Chafing dishes and burners loaded\n" +
        "Dispatch|Tent / furniture / decoration loaded\n" +
        "Dispatch|Waiters' uniforms\n" +
        "Site|Tables and chairs set\n" +
        "Site|Buffet / serving counters set\n" +
        "Site|Water and drinks ready\n" +
        "Site|Client approved the setup\n" +
        "Return|Crockery and furniture counted back\n" +
        "Return|Broken / missing items written down\n" +
        "Return|Leftover food handled";

    private const string DefaultTerms =
        "A booking is confirmed only after the advance is received.\n" +
        "The final guest count must be confirmed 3 days before the event; the bill is for at least that count.\n" +
        "Guests above the confirmed count are charged at the extra-guest rate.\n" +
        "Broken or missing crockery and furniture are charged at replacement cost.\n" +
        "The balance is payable on the day of the event.";

    // The setup charges land on invoices as ordinary sales lines.
    public const string ServicesCategoryName = "Catering Services";
    public const string MenuProductCode = "CAT-MENU";
    public const string ExtraGuestsProductCode = "CAT-XGUEST";
    public const string ExtraDishProductCode = "CAT-XDISH";
    public const string ChargeProductCode = "CAT-CHARGE";
    public const string CancelProductCode = "CAT-CANCEL";

    // Where event costs land in the journal.
    public const string StaffWagesAccountCode = "5320";
    public const string OutsideServicesAccountCode = "5330";

    /// <summary>
    /// The services after customers are optional and stay null when not supplied.
    /// </summary>
    public CateringService(RetailPosDbContext db, ICustomerService customers,
        IWhatsAppService? whatsApp = null, ISalesService? sales = null,
        IProductService? products = null, IStockAdjustmentService? stockAdjustments = null,
        IStockService? stock = null)
    {
        _db = db; _customers = customers; _whatsApp = whatsApp; _sales = sales;
        _products = products; _stockAdjustments = stockAdjustments; _stock = stock;
    }

    // Optional text from a form - trimmed, empty becomes null.
    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Next prefixed code over the rows that have one.
    private static async Task<string> NextCodeAsync(IQueryable<string> existing,
        string prefix, int width, CancellationToken ct)
    {
        // The prefix filter runs in the database. A stored suffix that is not a number counts as
        // 0, so it never raises the next number.
        var used = await existing.Where(c => c.StartsWith(prefix)).ToListAsync(ct);
        int max = used.Select(c => int.TryParse(c[prefix.Length..], out var n) ? n : 0)
                      .DefaultIfEmpty(0).Max();
        // With no matching codes the first result is prefix + 1, e.g. width 4 gives "0001". After
        // a max of 12 the next is "0013". Numbers past the width are not cut, so 10000 stays five
        // digits.
        return prefix + (max + 1).ToString("D" + width);
    }

    // A named enum member, or a clear message - text comes from the UI.
    private static T ParseEnum<T>(string value, string what) where T : struct, Enum
    {
        // Enum.TryParse also accepts numeric text such as "42" that names no member. IsDefined
        // rejects those values. Case is ignored.
        if (!Enum.TryParse<T>(value, true, out var parsed) || !Enum.IsDefined(parsed))
            throw new InvalidOperationException($"Unknown {what} \"{value}\".");
        return parsed;
    }

    // ----- Venues 

#if LEGACY_DUPLICATE // repeats GetVenuesAsync of CateringService.Lists.cs
    public async Task<IReadOnlyList<CateringVenueDto>> GetVenuesAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        var venues = await _db.CateringVenues.AsNoTracking()
            .Where(v => includeInactive || v.IsActive)
            .OrderBy(v => v.Name).ToListAsync(ct);
        return venues.Select(v => new CateringVenueDto(v.Id, v.Name, v.IsOwnHall,
            v.Capacity, v.Address, v.Phone, v.IsActive)).ToList();
    }
#endif

    public async Task<int> SaveVenueAsync(UpsertCateringVenueDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the venue name.");
        if (dto.Capacity < 0)
            throw new InvalidOperationException("The capacity cannot be negative.");

        var name = dto.Name.Trim();
        // The name is trimmed before this check, so " Hall A" clashes with "Hall A". Leaving out
        // the row's own Id lets an edit keep its name.
        if (await _db.CateringVenues.AnyAsync(v => v.Name == name && v.Id != dto.Id, ct))
            throw new InvalidOperationException($"A venue named {name} already exists.");

        CateringVenue venue;
        // Id 0 means a new venue. Any other Id must already exist.
        if (dto.Id == 0) { venue = new CateringVenue(); _db.CateringVenues.Add(venue); }
        else venue = await _db.CateringVenues.FirstOrDefaultAsync(v => v.Id == dto.Id, ct)
            ?? throw new InvalidOperationException("Venue not found.");

        venue.Name = name;
        venue.IsOwnHall = dto.IsOwnHall;
        venue.Capacity = dto.Capacity;
        venue.Address = Opt(dto.Address);
        venue.Phone = Opt(dto.Phone);
        venue.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        // For a new venue the Id is only filled in by SaveChangesAsync above.
        return venue.Id;
    }

    // ----- Settings (SystemSetting rows under the Catering. prefix) -----

    private async Task<Dictionary<string, string>> SettingsMapAsync(CancellationToken ct) =>
        await _db.SystemSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith(SettingPrefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

    public async Task<CateringSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        var map = await SettingsMapAsync(ct);
        // A key read back as an empty string gets the fallback from Int and Dec. Get itself
        // returns the empty string, because it uses the fallback only when the key is absent.
        string Get(string key, string fallback) => map.GetValueOrDefault(SettingPrefix + key, fallback);
        int Int(string key, int fallback) => int.TryParse(Get(key, ""), out var v) ? v : fallback;
        // Values are written with the invariant culture, so they are parsed with it too. Otherwise
        // "2.5" could read wrongly under a comma-decimal culture.
        decimal Dec(string key, decimal fallback) =>
            decimal.TryParse(Get(key, ""), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

        // A TaxRateId of 0 is how "no tax rate" is stored. SaveSettingsAsync writes 0 for null.
        int taxId = Int("TaxRateId", 0);
        return new CateringSettingsDto(Int("MaxEventsPerDay", 0), Int("MaxGuestsPerDay", 0),
            Dec("MinAdvancePct", 0m), taxId == 0 ? null : taxId,
            Get("QuotationTerms", DefaultTerms), Int("PersonsPerThaal", 4), Int("PersonsPerDeg", 50),
            Get("ChecklistTemplate", DefaultChecklist));
    }

    public async Task SaveSettingsAsync(CateringSettingsDto dto, CancellationToken ct = default)
    {
        if (dto.MaxEventsPerDay < 0 || dto.MaxGuestsPerDay < 0)
            throw new InvalidOperationException("The daily limits cannot be negative.");
        if (dto.MinAdvancePct < 0 || dto.MinAdvancePct > 100)
            throw new InvalidOperationException("The minimum advance must be between 0 and 100%.");
        if (dto.DefaultPersonsPerThaal < 1 || dto.DefaultPersonsPerDeg < 1)
            throw new InvalidOperationException("A thaal and a deg serve at least one guest.");
        // Only an active rate may be chosen. A null TaxRateId skips the check.
        if (dto.TaxRateId is { } id && !await _db.TaxRates.AnyAsync(r => r.Id == id && r.IsActive, ct))
            throw new InvalidOperationException("Choose an active tax rate.");

        // An emptied terms or checklist text is stored as "". Once that row exists,
        // GetSettingsAsync returns "" rather than the built-in default.
        var values = new Dictionary<string, string>
        {
            ["MaxEventsPerDay"] = dto.MaxEventsPerDay.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["MaxGuestsPerDay"] = dto.MaxGuestsPerDay.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["MinAdvancePct"] = dto.MinAdvancePct.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["TaxRateId"] = (dto.TaxRateId ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["QuotationTerms"] = (dto.QuotationTerms ?? "").Trim(),
            ["PersonsPerThaal"] = dto.DefaultPersonsPerThaal.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["PersonsPerDeg"] = dto.DefaultPersonsPerDeg.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ChecklistTemplate"] = (dto.ChecklistTemplate ?? "").Trim(),
        };
        // Each key is updated if its row exists and added if not. One SaveChangesAsync writes all
        // keys together.
        foreach (var (key, value) in values)
        {
            var full = SettingPrefix + key;
            var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Key == full, ct);
            if (row is null) _db.SystemSettings.Add(new SystemSetting { Key = full, Value = value });
            else row.Value = value;
        }
        await _db.SaveChangesAsync(ct);
    }

    // ----- Lookups ------------------------------------------------------

    public async Task<IReadOnlyList<CateringOptionDto>> GetTaxRatesAsync(CancellationToken ct = default)
    {
        var rows = await _db.TaxRates.AsNoTracking().Where(t => t.IsActive)
            .OrderBy(t => t.Rate).ToListAsync(ct);
        return rows.Select(t => new CateringOptionDto(t.Id, $"{t.Name} ({t.Rate:0.##}%)")).ToList();
    }

#if LEGACY_DUPLICATE // another data model (conversion units, stock quantity); CateringService.IngredientProducts.cs holds GetIngredientProductsAsync
    public async Task<IReadOnlyList<CateringProductOptionDto>> GetIngredientProductsAsync(
        string? search = null, CancellationToken ct = default)
    {
        var query = _db.Products.AsNoTracking()
            .Include(p => p.BaseUnit)
            .Include(p => p.ConversionUnit)
            .Where(p => p.IsActive && !p.IsService);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Name and Code are lowered on both sides, so they match without regard to case.
            // BarCode and NameLocal are compared against the lowered term.
            var term = search.Trim().ToLower();
            query = query.Where(p =>
                p.Name.ToLower().Contains(term) ||
                p.Code.ToLower().Contains(term) ||
                (p.BarCode != null && p.BarCode.Contains(term)) ||
                (p.NameLocal != null && p.NameLocal.Contains(term)));
        }

        // Only the first 100 products by name are returned.
        var rows = await query.OrderBy(p => p.Name).Take(100).ToListAsync(ct);

        // A conversion factor of zero or less is reported as 1. A missing conversion unit falls
        // back to the base unit's name.
        return rows.Select(p => new CateringProductOptionDto(
            p.Id, p.Code, p.Name,
            p.ConversionFactor > 0 ? p.ConversionFactor : 1,
            p.BaseUnit?.Name ?? "",
            p.ConversionUnit?.Name ?? p.BaseUnit?.Name ?? "",
            p.CostPrice,
            p.StockQuantity)).ToList();
    }
#endif

    private static decimal DishCostPerHead(CateringDish d)
    {
        // This guards the division below. A dish with no recipe size costs 0 per guest.
        if (d.RecipeForGuests <= 0) return 0m;
        // Deleted ingredients are left out. An ingredient whose product is not loaded costs 0.
        var total = d.Ingredients.Where(i => !i.IsDeleted)
            .Sum(i => i.Quantity * (i.Product?.CostPrice ?? 0m));
        // Example: 2 × 150 + 5 × 40 = 500 for a recipe of 20 guests gives 25.00. Halves round up
        // in size, so 12.345 becomes 12.35.
        return Math.Round(total / d.RecipeForGuests, 2, MidpointRounding.AwayFromZero);
    }

    private static CateringDishDto ToDto(CateringDish d) => new(
        d.Id, d.Code, d.Name, d.NameLocal, d.Category, d.RecipeForGuests,
        d.ExtraPricePerHead, d.IsLiveStation, d.Notes, d.IsActive,
        d.Ingredients.Where(i => !i.IsDeleted).OrderBy(i => i.Product?.Name)
            .Select(i => new CateringIngredientDto(i.ProductId, i.Product?.Code ?? "",
                i.Product?.Name ?? "", i.Product?.BaseUnit?.Name ?? "",
                i.Quantity, i.Product?.CostPrice ?? 0m, i.Notes)).ToList(),
        DishCostPerHead(d));

    public async Task<IReadOnlyList<CateringDishDto>> GetDishesAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        var ws = await _db.CateringDishes.AsNoTracking()
            .Include(d => d.Ingredients).ThenInclude(i => i.Product).ThenInclude(p => p!.BaseUnit)
            .Where(d => includeInactive || d.IsActive)
            .ToListAsync(ct);
        // Sorting by category and then name happens in memory after the load.
        return ws.OrderBy(d => d.Category).ThenBy(d => d.Name).Select(ToDto).ToList();
    }
}
