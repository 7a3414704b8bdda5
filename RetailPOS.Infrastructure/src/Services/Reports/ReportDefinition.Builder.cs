using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// One column: key + kind + (optional) total. These helpers let a catalog entry read as a flat
/// list of definitions while still building the structured <see cref="ReportColumnDto"/>.
/// </summary>
internal static class C
{
    /// <summary>Plain text — never a total.</summary>
    public static ReportColumnDto Text(string key) => new(key, ReportColumnKind.Text, false);
    public static ReportColumnDto Code(string key) => new(key, ReportColumnKind.Code, false);
    /// <summary>Calendar date — never a total.</summary>
    public static ReportColumnDto Date(string key) => new(key, ReportColumnKind.Date, false);
    /// <summary>Time of day — never a total.</summary>
    public static ReportColumnDto Time(string key) => new(key, ReportColumnKind.DateTime, false);
    /// <summary>
    /// Counts and quantities sum by default, so pass false for values such as stock levels where a
    /// total means nothing.
    /// </summary>
    public static ReportColumnDto Int(string key, bool total = true) => new(key, ReportColumnKind.Integer, total);
    public static ReportColumnDto Qty(string key, bool total = true) => new(key, ReportColumnKind.Quantity, total);
    /// <summary>Money. `total` sums the column.</summary>
    public static ReportColumnDto Money(string key, bool total = true) => new(key, ReportColumnKind.Money, total);
    /// <summary>
    /// Percent columns take no total flag, because adding percentages across rows would give a
    /// misleading figure.
    /// </summary>
    public static ReportColumnDto Pct(string key) => new(key, ReportColumnKind.Percent, false);
}

/// <summary>
/// Fluent builder so a catalog entry is one flat initializer (no nested-brace noise).
/// </summary>
internal sealed class R
{
    private readonly string _id;
    private readonly string _group;
    private readonly RetailPOS.Domain.Enums.PermissionModule _permission;
    /// <summary>
    /// An empty array is used instead of null, so the descriptor always carries a list even when
    /// the setter is never called.
    /// </summary>
    private string[] _businessTypes = Array.Empty<string>();
    private string? _country;
    private ReportFilterKind[] _filters = Array.Empty<ReportFilterKind>();
    private ReportColumnDto[] _columns = Array.Empty<ReportColumnDto>();
    /// <summary>
    /// These defaults go into the descriptor unless DefaultDays or DefaultTopN override them.
    /// </summary>
    private int _days = 30;
    private int _topN = 50;

    private R(string id, string group, RetailPOS.Domain.Enums.PermissionModule permission)
    {
        _id = id;
        _group = group;
        _permission = permission;
    }

    public static R Def(string id, string group, RetailPOS.Domain.Enums.PermissionModule permission) => new(id, group, permission);

    /// <summary>
    /// Each setter replaces the earlier value rather than appending to it, so calling For or F
    /// twice keeps only the last list.
    /// </summary>
    public R For(params string[] businessTypes) { _businessTypes = businessTypes; return this; }
    public R Country(string country) { _country = country; return this; }
    public R F(params ReportFilterKind[] filters) { _filters = filters; return this; }
    public R Cols(params ReportColumnDto[] columns) { _columns = columns; return this; }
    public R DefaultDays(int days) { _days = days; return this; }
    public R DefaultTopN(int n) { _topN = n; return this; }

    /// <summary>
    /// Rows is the terminal call that turns the builder into a definition. Later setter calls on
    /// the same builder do not change a definition already built.
    /// </summary>
    public ReportDefinition Rows(Func<ReportContext, Task<IEnumerable<object[]>>> run) =>
        new()
        {
            Dto = new ReportDefinitionDto(
                _id, _group, _permission, _businessTypes, _country, _filters, _columns,
                DefaultDays: _days, DefaultTopN: _topN),
            Run = run,
        };
}
