/*
 * Builds a report-studio data source over rows of type T through chained calls. Def starts the
 * builder; For, Country, NoPeriod and Defaults set metadata; Load supplies the async row loader;
 * and the typed field methods register columns. Every field method funnels into Add, which wraps a
 * typed getter as an object-based one and records the field's kind and default aggregate. Build
 * checks that field keys are unique, then packages the DTO metadata, a case-insensitive field
 * lookup and the loader. It throws if a key repeats or if Load was never called.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Fluent builder for a data source.
/// </summary>
internal sealed class Src<T> where T : class
{
    private readonly string _id, _group;
    private readonly List<StudioField> _fields = [];
    private string[] _businessTypes = [];
    private string? _country;
    private readonly PermissionModule _permission;
    /// <summary>
    /// Periods are on by default, and NoPeriod is the only call that clears this flag.
    /// </summary>
    private bool _usesPeriod = true;
    private string[] _defaults = [];
    private Func<StudioLoadContext, Task<IReadOnlyList<object>>>? _load;

    /// <summary>
    /// The constructor is private, so Def is the only way to start a builder.
    /// </summary>
    private Src(string id, string group, PermissionModule permission) { _id = id; _group = group; _permission = permission; }
    public static Src<T> Def(string id, string group, PermissionModule permission) => new(id, group, permission);
    public Src<T> For(params string[] businessTypes) { _businessTypes = businessTypes; return this; }
    public Src<T> Country(string country) { _country = country; return this; }
    public Src<T> NoPeriod() { _usesPeriod = false; return this; }
    public Src<T> Defaults(params string[] keys) { _defaults = keys; return this; }

    public Src<T> Load(Func<StudioLoadContext, Task<List<T>>> load)
    {
        // The wrapper erases T by casting each row to object. This lets StudioSource hold loaders
        // of any row type, and each call builds a new list from the loaded rows.
        _load = async ctx => (await load(ctx)).Cast<object>().ToList();
        return this;
    }

    // ------------------------------------------------------------ field types

    private Src<T> Add(string key, string category, StudioFieldKind kind, StudioAggregate agg,
        Func<T, object?> get, bool sensitive = false, string? num = null, string? den = null, decimal scale = 1m)
    {
        // Get casts the boxed row back to T, so handing it a row of any other type throws
        // InvalidCastException.
        _fields.Add(new StudioField
        {
            Dto = new StudioFieldDto(key, category, kind, agg, sensitive),
            Get = o => get((T)o),
            RatioNumerator = num,
            RatioDenominator = den,
            RatioScale = scale,
        });
        return this;
    }

    public Src<T> Text(string key, string cat, Func<T, string?> get) => Add(key, cat, StudioFieldKind.Text, StudioAggregate.None, get);
    public Src<T> Code(string key, string cat, Func<T, string?> get) => Add(key, cat, StudioFieldKind.Code, StudioAggregate.None, get);
    /// <summary>
    /// Date drops the time of day through .Date, so 14:30 on a given day becomes midnight of that
    /// day, and null stays null. Time below keeps the full value.
    /// </summary>
    public Src<T> Date(string key, string cat, Func<T, DateTime?> get) => Add(key, cat, StudioFieldKind.Date, StudioAggregate.None, r => get(r)?.Date);
    public Src<T> Time(string key, string cat, Func<T, DateTime?> get) => Add(key, cat, StudioFieldKind.DateTime, StudioAggregate.None, r => get(r));
    public Src<T> Bool(string key, string cat, Func<T, bool> get) => Add(key, cat, StudioFieldKind.Bool, StudioAggregate.None, r => get(r));
    /// <summary>
    /// Integers are widened to decimal?, so integer, quantity, money and percent getters all yield
    /// decimals.
    /// </summary>
    public Src<T> Int(string key, string cat, Func<T, int?> get, StudioAggregate agg = StudioAggregate.Sum) => Add(key, cat, StudioFieldKind.Integer, agg, r => (decimal?)get(r));
    public Src<T> Qty(string key, string cat, Func<T, decimal?> get, StudioAggregate agg = StudioAggregate.Sum) => Add(key, cat, StudioFieldKind.Quantity, agg, r => get(r));
    public Src<T> Money(string key, string cat, Func<T, decimal?> get, StudioAggregate agg = StudioAggregate.Sum, bool sensitive = false) => Add(key, cat, StudioFieldKind.Money, agg, r => get(r), sensitive);
    /// <summary>
    /// Price shares the Money kind but defaults to averaging, where Money defaults to summing.
    /// </summary>
    public Src<T> Price(string key, string cat, Func<T, decimal?> get, StudioAggregate agg = StudioAggregate.Avg, bool sensitive = false) => Add(key, cat, StudioFieldKind.Money, agg, r => get(r), sensitive);
    public Src<T> Pct(string key, string cat, Func<T, decimal?> get, StudioAggregate agg = StudioAggregate.Avg) => Add(key, cat, StudioFieldKind.Percent, agg, r => get(r));

    /// <summary>
    /// A computed measure aggregated as a ratio, never as the mean of row values.
    /// Row-level value is precomputed; numerator, denominator and scale are
    /// recorded so the group total can be derived from them.
    /// </summary>
    public Src<T> Ratio(string key, string cat, StudioFieldKind kind, string numerator, string denominator, decimal scale, Func<T, decimal?> get, bool sensitive = false)
        => Add(key, cat, kind, StudioAggregate.Ratio, r => get(r), sensitive, numerator, denominator, scale);

    public StudioSource Build()
    {
        // Only the first repeated key found is named in the exception.
        var dupes = _fields.GroupBy(f => f.Key).FirstOrDefault(g => g.Count() > 1);
        if (dupes != null) throw new InvalidOperationException($"Source {_id} has field {dupes.Key} twice.");
        return new StudioSource
        {
            Dto = new StudioSourceDto(_id, _group, _permission, _businessTypes, _country, _usesPeriod,
                _fields.Select(f => f.Dto).ToList(), _defaults),
            Fields = _fields.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase),
            Load = _load ?? throw new InvalidOperationException($"Source {_id} has no loader."),
        };
    }
}
