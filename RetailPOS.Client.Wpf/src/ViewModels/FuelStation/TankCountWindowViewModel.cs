using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public sealed record ManualTankChoice(int? TankId, string Name);

public partial class TankCountRow : ObservableObject
{
    public TankCountRow(TankCountTankDto tank, TankCountPoolDto pool)
    {
        TankId = tank.TankId;
        TankName = tank.TankName;
        ProductId = tank.ProductId;
        WarehouseId = tank.WarehouseId;
        ProductName = tank.ProductName;
        CapacityLiters = tank.CapacityLiters;
        HasChart = tank.HasChart;
        LastCountedLiters = tank.LastCountedLiters;
        LastCountedAt = tank.LastCountedAt;
        UnitCost = pool.UnitCost;

        // The tank's own book — but only while the product has one tank.
        // Several tanks hold one product whose stock is pooled; the pool does
        // not split per tank, so each tank carries no book of its own and the
        // pool shows the total.
        BookLiters = pool.TankCount == 1 ? pool.BookLiters : null;
    }

    public int TankId { get; }
    public string TankName { get; }
    public int ProductId { get; }
    public int WarehouseId { get; }
    public string ProductName { get; }
    public decimal CapacityLiters { get; }

    /// <summary>
    /// True when the tank uses a chart — then no amount is typed here.
    /// </summary>
    public bool HasChart { get; }

    /// <summary>True where the grid takes typed litres — a tank with no chart
    /// at all.</summary>
    public bool CanEnter => !HasChart;


    public decimal? LastCountedLiters { get; }
    public DateTime? LastCountedAt { get; }
    public decimal UnitCost { get; }

    /// <summary>
    /// The tank's book, or null when the product has more than one tank —
    /// then only the pool figure (TankCountPoolRow.BookLiters) exists.
    /// </summary>
    public decimal? BookLiters { get; }

    /// <summary>
    /// The amount as typed — read in the current culture first, then the
    /// invariant one, so a '.' or a ',' typed there is accepted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Counted), nameof(IsInvalid), nameof(DifferenceLiters), nameof(Value))]
    private string? countedText;

    /// <summary>
    /// Null when the text does not parse or is not inside 0…capacity.
    /// </summary>
    public decimal? Counted
    {
        get
        {
            var parsed = Parse(CountedText);
            // A null parse fails the ">= 0" pattern, so unreadable text gives null too. Both ends
            // are inclusive: with a capacity of 10000, "10000" is kept and "10000.5" is null,
            // which sets IsInvalid.
            return parsed is >= 0 && parsed <= CapacityLiters ? parsed : null;
        }
    }

    /// <summary>
    /// There is a figure in the box and it is not a usable litre amount —
    /// outside the tank, or not a number at all. Distinct from an empty box,
    /// which is simply one not counted yet.
    /// </summary>
    public bool IsInvalid
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CountedText))
            {
                return false;
            }
            return Counted is null;
        }
    }

    /// <summary>
    /// Counted against the tank's own book. Null until the book is known — a
    /// pooled product has no single book per tank, so it carries none.
    /// </summary>
    public decimal? DifferenceLiters => Counted is { } c && BookLiters is { } b ? c - b : null;

    public decimal? Value => DifferenceLiters is { } d ? Math.Round(d * UnitCost, 2) : null;

    private static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The current culture is tried first, so text that parses under both cultures is read the
        // current culture's way. Group separators are accepted only in the last try, so the other
        // culture's decimal point is not read as one.
        var styles = NumberStyles.Number & ~NumberStyles.AllowThousands;
        return decimal.TryParse(text, styles, CultureInfo.CurrentCulture, out var v)
            || decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out v)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out v)
                ? v
                : null;
    }
}

public partial class TankCountPoolRow : ObservableObject
{
    public TankCountPoolRow(TankCountPoolDto pool)
    {
        ProductId = pool.ProductId;
        WarehouseId = pool.WarehouseId;
        ProductName = pool.ProductName;
        TankNames = pool.TankNames;
        TankCount = pool.TankCount;
        BookLiters = pool.BookLiters;
        UnitCost = pool.UnitCost;
    }

    public int ProductId { get; }
    public int WarehouseId { get; }
    public string ProductName { get; }
    public string TankNames { get; }
    public int TankCount { get; }
    public decimal BookLiters { get; }
    public decimal UnitCost { get; }

    public string CountedOf => $"{CountedTanks} / {TankCount}";

    [ObservableProperty]
    private int countedTanks;

    [ObservableProperty]
    private decimal? countedLiters;

    [ObservableProperty]
    private decimal? differenceLiters;

    [ObservableProperty]
    private decimal? value;

    /// <summary>
    /// Rows are not filtered by ProductId, so the caller must pass only this pool's tanks, and call
    /// again after any of them changes.
    /// </summary>
    public void Update(IReadOnlyList<TankCountRow> rows)
    {
        // A row with invalid text counts as uncounted, so it holds the pool difference back just
        // as an empty box does.
        CountedTanks = rows.Count(r => r.Counted is not null);
        CountedLiters = CountedTanks == 0 ? null : rows.Sum(r => r.Counted ?? 0);

        // A figure across the pool only once every tank has one — a partial
        // total would read as a difference against the whole book and be wrong.
        DifferenceLiters = CountedTanks == TankCount && CountedLiters is { } counted
            ? counted - BookLiters
            : null;

        // Math.Round defaults to banker's rounding, so 0.125 becomes 0.12.
        Value = DifferenceLiters is { } d ? Math.Round(d * UnitCost, 2) : null;
        // CountedOf is computed and has no generated notification, so it is raised here after
        // CountedTanks is set.
        OnPropertyChanged(nameof(CountedOf));
    }
}
