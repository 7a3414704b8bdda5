/*
 * Builds a report result grid from a saved report definition and a list of source rows held in
 * memory. Prepare parses each calculation, checks that every referenced name resolves, and refuses
 * sensitive fields unless they are allowed. Run then works through a fixed pipeline: filter rows,
 * find the pivot values, plan the columns, group rows into leaves, and measure each leaf's cells.
 * It then applies Having, hide-zero, distinct, sort, Top N and truncation, and finally walks the
 * group levels to emit headers, detail rows, subtotals and an optional grand total. The steps
 * share instance state (_summary, _plans, _pivotValues, _out, _grandRows), so each step depends on
 * the ones before it having filled these in.
 */
using System.Globalization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Turns a <see cref="StudioReportDefinition"/> and a bundle of rows into a result grid.
///
/// Calculations, filters, groups, running sums, ratios, percentages, highlighting and
/// sorting all happen here. Nothing here knows about a database.
/// </summary>
internal sealed class StudioEngine
{
    /// <summary>
    /// Cap on the number of leaves that reach the output; Run cuts the sorted list to this size,
    /// sets the truncated flag and adds a warning.
    /// </summary>
    public const int MaxOutputRows = 50000;
    /// <summary>
    /// Run rejects any input larger than this before doing any work.
    /// </summary>
    public const int MaxSourceRows = 1_000_000;

    private readonly StudioSource _source;
    private readonly StudioReportDefinition _def;

    /// <summary>
    /// Row-stage calculations keyed case-insensitively by name; RowView.Get evaluates them per row
    /// and caches the result on that row.
    /// </summary>
    private readonly Dictionary<string, StudioExpression> _rowCalcs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Summary-stage calculations with their definition and parsed expression; SummaryValue and
    /// Measure evaluate them over a whole group's rows.
    /// </summary>
    private readonly Dictionary<string, (StudioCalculation Def, StudioExpression Expr)> _summaryCalcs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Messages collected during Run and returned in the result; Run itself also appends its
    /// truncation warning to this list.
    /// </summary>
    private readonly List<string> _warnings = [];

    /// <summary>
    /// One plan per defined column, plus the group columns that summary mode adds; every plan-based
    /// lookup searches this list.
    /// </summary>
    private List<ColumnPlan> _plans = [];
    /// <summary>
    /// Output columns after pivot expansion; every cell and style array is indexed by position in
    /// this list, hidden columns included.
    /// </summary>
    private List<OutColumn> _out = [];
    /// <summary>
    /// The distinct bucketed pivot values, sorted and capped; an output column's PivotIndex points
    /// into this list.
    /// </summary>
    private List<GroupValue> _pivotValues = [];
    /// <summary>
    /// True when each leaf is a group of rows (summary-only or pivot) rather than a single source
    /// row.
    /// </summary>
    private bool _summary;
    /// <summary>
    /// Rows of all leaves kept after trimming; ApplyShowAs measures a column over these when its
    /// grand total is null.
    /// </summary>
    private List<RowView> _grandRows = [];

    /// <summary>
    /// Private so that instances only come from Prepare, which validates the calculations first.
    /// </summary>
    private StudioEngine(StudioSource source, StudioReportDefinition def)
    {
        _source = source;
        _def = def;
    }

    // ---------------------------------------------------------------- period

    /// <summary>The period as a start date and an exclusive end date.</summary>
    public static (DateTime From, DateTime To) ResolvePeriod(StudioPeriod p, DateTime today)
    {
        // Drops the time of day so that every returned bound is a midnight.
        today = today.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Integer division maps a month to its quarter's first month, e.g. August gives
        // (8-1)/3*3+1 = 7, so July 1.
        var quarterStart = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        // Shifts back to Monday: Sunday (0) goes back (0+6)%7 = 6 days, Monday (1) goes back 0
        // days, Wednesday (3) goes back 2 days.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));

        switch (p.Preset)
        {
            // Each case returns a half-open range [From, To); the current-period presets end
            // tomorrow so that today is included.
            case StudioPeriodPreset.Today:
                return (today, today.AddDays(1));
            case StudioPeriodPreset.Yesterday:
                return (today.AddDays(-1), today);
            case StudioPeriodPreset.ThisWeek:
                return (weekStart, today.AddDays(1));
            case StudioPeriodPreset.LastWeek:
                return (weekStart.AddDays(-7), weekStart);
            case StudioPeriodPreset.ThisMonth:
            case StudioPeriodPreset.MonthToDate:
                return (monthStart, today.AddDays(1));
            case StudioPeriodPreset.LastMonth:
                return (monthStart.AddMonths(-1), monthStart);
            case StudioPeriodPreset.ThisQuarter:
                return (quarterStart, today.AddDays(1));
            case StudioPeriodPreset.LastQuarter:
                return (quarterStart.AddMonths(-3), quarterStart);
            case StudioPeriodPreset.ThisYear:
            case StudioPeriodPreset.YearToDate:
                return (new DateTime(today.Year, 1, 1), today.AddDays(1));
            case StudioPeriodPreset.LastYear:
                return (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year, 1, 1));
            case StudioPeriodPreset.LastNDays:
                // Days is clamped to 1..36600. With Days = 7 the range starts six days before
                // today and ends tomorrow, which covers seven whole days including today.
                return (today.AddDays(1 - Math.Clamp(p.Days, 1, 36600)), today.AddDays(1));
            case StudioPeriodPreset.AllTime:
                return (new DateTime(2000, 1, 1), today.AddDays(1));
            // A custom range: a missing From defaults to the start of this month and a missing To
            // to today; an inverted range collapses to the single day From, and the end becomes
            // exclusive by adding a day.
            default:
                var from = p.From.GetValueOrDefault(monthStart).Date;
                var to = p.To.GetValueOrDefault(today).Date;
                if (to < from) to = from;
                return (from, to.AddDays(1));
        }
    }

    // ---------------------------------------------------------------- preparation

    public static StudioEngine Prepare(StudioSource source, StudioReportDefinition def, bool allowSensitive)
    {
        var engine = new StudioEngine(source, def);

        // Each calculation must have a non-blank key, must not reuse a field's name, and must
        // parse.
        foreach (var calc in def.Calculations)
        {
            if (string.IsNullOrWhiteSpace(calc.Key))
                throw new InvalidOperationException("Every calculation needs a short name.");

            // A calculation named like a field could never be reached, because RowView.Get looks
            // up source fields before row calculations.
            if (source.Fields.ContainsKey(calc.Key))
                throw new InvalidOperationException($"The calculation name '{calc.Key}' is already a field - choose another name.");

            StudioExpression expr;
            // The parser's FormatException is rethrown with the calculation's caption so the
            // message shows which calculation failed.
            try { expr = StudioExpression.Parse(calc.Expression); }
            catch (FormatException ex) { throw new InvalidOperationException($"Calculation '{calc.Caption}': {ex.Message}"); }

            // Any stage other than Row is treated as summary; a repeated key overwrites the
            // earlier calculation of the same name.
            if (calc.Stage == StudioCalcStage.Row)
                engine._rowCalcs[calc.Key] = expr;
            else
                engine._summaryCalcs[calc.Key] = (calc, expr);
        }

        // Every name a calculation uses must resolve, otherwise it silently evaluates to nothing.
        foreach (var (name, expr) in engine._rowCalcs.Select(p => (p.Key, p.Value))
                     .Concat(engine._summaryCalcs.Select(p => (p.Key, p.Value.Expr))))
        {
            // A calculation may refer to a field or to any calculation of either stage; Known
            // checks all three dictionaries.
            foreach (var used in expr.Fields)
            {
                if (!engine.Known(used))
                    throw new InvalidOperationException($"Calculation '{name}' uses [{used}], which this data source does not have.");
            }
        }

        // Without the permission, a sensitive field reached anywhere (columns, filters, Having,
        // groups, sort, pivot, calculation dependencies or ratio parts) rejects the whole report.
        if (!allowSensitive)
        {
            var usedKeys = engine.UsedKeys();
            var sensitive = usedKeys.Where(k => source.Fields.TryGetValue(k, out var f) && f.Dto.Sensitive).ToList();
            if (sensitive.Count > 0)
                throw new InvalidOperationException("Cost and profit figures need the Financial Statements permission.");
        }

        return engine;
    }

    /// <summary>True when the key is a field or a calculation the engine can compute.</summary>
    private bool Known(string key) => _source.Fields.ContainsKey(key) || _rowCalcs.ContainsKey(key) || _summaryCalcs.ContainsKey(key);

    /// <summary>
    /// Collects every key the definition touches, then expands through calculation dependencies
    /// breadth-first; HashSet.Add returns false for names already seen, so cycles between
    /// calculations still end.
    /// </summary>
    private HashSet<string> UsedKeys()
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks a condition group and all nested groups, so Filter and Having conditions at any
        // depth count as used.
        void Cond(StudioConditionGroup g)
        {
            foreach (var c in g.Conditions) used.Add(c.Field);
            foreach (var s in g.Groups) Cond(s);
        }

        foreach (var c in _def.Columns) used.Add(c.Field);
        Cond(_def.Filter);
        Cond(_def.Having);
        // A group's ordering column counts as used too, because Emit measures it to rank the
        // groups.
        foreach (var g in _def.Groups) { used.Add(g.Field); if (!string.IsNullOrWhiteSpace(g.OrderByColumn)) used.Add(g.OrderByColumn!); }
        foreach (var s in _def.Sort) used.Add(s.Field);
        if (_def.Pivot is { } p) used.Add(p.Field);

        // Calculations pull in the fields they use.
        var queue = new Queue<string>(used);
        while (queue.Count > 0)
        {
            var key = queue.Dequeue();
            // Row calculations are tried before summary calculations; a plain field has no
            // expression and adds no dependencies.
            var expr = _rowCalcs.GetValueOrDefault(key) ?? (_summaryCalcs.TryGetValue(key, out var s) ? s.Expr : null);
            if (expr is null) continue;
            foreach (var dep in expr.Fields)
                if (used.Add(dep)) queue.Enqueue(dep);

            // A ratio is computed from its two numerator and denominator fields.
            if (_source.Fields.TryGetValue(key, out var fld) && fld.RatioNumerator is not null)
            {
                used.Add(fld.RatioNumerator);
                used.Add(fld.RatioDenominator!);
            }
        }

        // A ratio field also pulls in its numerator and denominator, so a sensitive part behind a
        // ratio is found; ToList takes a snapshot because adding to the set while enumerating it
        // would throw.
        foreach (var key in used.ToList())
        {
            if (_source.Fields.TryGetValue(key, out var f) && f.RatioNumerator is not null)
            {
                used.Add(f.RatioNumerator);
                used.Add(f.RatioDenominator!);
            }
        }

        return used;
    }

    /// <summary>Distinct values of a field, for the slicer's value list.</summary>
    public static IReadOnlyList<string> DistinctValues(StudioSource source, IReadOnlyList<object> rows, string field)
    {
        // An unknown field gives an empty list. Blank strings are dropped, duplicates are merged
        // case-insensitively keeping the first spelling seen, and at most the first 500 sorted
        // values are returned.
        if (!source.Fields.TryGetValue(field, out var f)) return Array.Empty<string>();
        return rows.Select(r => StudioExpression.Str(f.Get(r)))
                   .Where(s => s.Length > 0)
                   .Distinct(StringComparer.CurrentCultureIgnoreCase)
                   .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                   .Take(500)
                   .ToList();
    }

    // ---------------------------------------------------------------- run

    public StudioResultDto Run(IReadOnlyList<object> sourceRows, DateTime from, DateTime to)
    {
        // These checks run before any rows are wrapped or filtered.
        if (sourceRows.Count > MaxSourceRows)
            throw new InvalidOperationException("This report reads too many rows - choose a shorter period or a narrower source.");

        if (_def.Columns.Count == 0)
            throw new InvalidOperationException("Choose at least one column.");

        // Column and group fields must be fields or calculations; the pivot field is checked
        // further down, after filtering.
        foreach (var col in _def.Columns)
            if (!Known(col.Field))
                throw new InvalidOperationException($"This data source has no field '{col.Field}'.");

        foreach (var g in _def.Groups)
            if (!Known(g.Field))
                throw new InvalidOperationException($"This data source has no field '{g.Field}' to group by.");

        // A pivot collapses each group to one row, so the measures become columns across.
        _summary = _def.SummaryOnly || _def.Pivot is not null;

        // BuildPlans reads _summary, so the flag must be set before this call.
        BuildPlans();

        // Rows that pass the filter, with every computed value cached on first use.
        var rows = sourceRows.Select(r => new RowView(r, this)).Where(r => Matches(_def.Filter, r.Get)).ToList();

        // A pivot spreads a column's values across, so find the columns first.
        var pivot = _def.Pivot;
        // The pivot columns depend on the filtered rows, so the pivot values are found only after
        // the filter has run.
        if (pivot is not null)
        {
            if (!Known(pivot.Field))
                throw new InvalidOperationException($"This data source has no field '{pivot.Field}' to spread across.");

            // Each row's pivot value is bucketed first. Distinct on the record struct compares
            // both Sort and Display, and the values are ordered by their sort key, e.g. months in
            // calendar order.
            var values = rows.Select(r => Bucket(r.Get(pivot.Field), pivot.Bucket))
                             .Distinct()
                             .OrderBy(v => v.Sort, Comparer<object>.Create(StudioExpression.Compare))
                             .ToList();
            // MaxColumns is clamped to 1..200; with 300 distinct values and MaxColumns 500, 200
            // columns are shown and the warning reads "200 of 300".
            var limit = Math.Clamp(pivot.MaxColumns, 1, 200);
            if (values.Count > limit) _warnings.Add($"Only the first {limit} of {values.Count} columns are shown.");
            _pivotValues = values.Take(limit).ToList();
        }

        // This call must follow the pivot scan, because pivot expansion creates one output column
        // per entry in _pivotValues.
        BuildOutColumns();

        // Leaves are single rows in detail mode, or row groups in summary mode.
        var leaves = BuildLeaves(rows);

        // Each leaf's cells are measured over its own rows.
        foreach (var leaf in leaves)
            leaf.Cells = Cells(leaf.Rows, leaf.Groups);

        // Having runs on the finished cells through CellByKey, so it can test measured totals and
        // not only raw row values.
        if (!_def.Having.IsEmpty)
            leaves = leaves.Where(l => Matches(_def.Having, c => CellByKey(l.Cells, c, l.Rows))).ToList();

        // Drops leaves whose numeric measures are all blank or zero; see IsZeroRow.
        if (_def.Options.HideZeroRows)
            leaves = leaves.Where(l => !IsZeroRow(l.Cells)).ToList();

        // Distinct applies only to detail rows. The key joins the string forms of the cells with a
        // unit-separator character, so ("a b","c") and ("a","b c") stay apart; the first leaf of
        // each duplicate set is kept.
        if (_def.Options.Distinct && !_summary)
            leaves = leaves.GroupBy(l => string.Join("\u001F", l.Cells.Select(StudioExpression.Str)))
                           .Select(g => g.First()).ToList();

        // Sorting happens before Top N, so Top N keeps the first leaves in the chosen order.
        var sorted = SortLeaves(leaves);

        // Applies a report-wide Top N here; when Top N is per group and groups exist, Emit trims
        // each innermost block instead.
        if (_def.TopN is > 0 && !(_def.TopNPerGroup && _def.Groups.Count > 0))
            sorted = sorted.Take(_def.TopN.Value).ToList();

        // This is the same list as _warnings, so the truncation message joins any pivot warning.
        var warnings = _warnings;
        var truncated = false;
        // Truncation comes after Top N, so the row cap only bites when more than MaxOutputRows
        // leaves remain.
        if (sorted.Count > MaxOutputRows)
        {
            truncated = true;
            sorted = sorted.Take(MaxOutputRows).ToList();
            warnings.Add($"Only the first {MaxOutputRows:N0} rows are shown - narrow the filters to see the rest.");
        }

        // Grand totals and percent-of-total see only the rows that survived Having, hide-zero,
        // distinct, Top N and truncation.
        var totalRowsView = sorted.SelectMany(l => l.Rows).ToList();
        _grandRows = totalRowsView;

        // --- emit rows ---
        var output = new List<StudioRowOutDto>();
        // Grand totals are computed once and passed down as both the parent and the grand totals
        // of the top level.
        var grand = TotalCells(totalRowsView);
        Emit(sorted, 0, output, grand, grand);

        // A grand total row appears only if some column is totalled; passing grand as part, parent
        // and whole makes its percent columns show 100.
        if (_def.Options.ShowGrandTotal && sorted.Count > 0)
        {
            var anyTotal = _out.Any(c => c.Plan is not null && Totalled(c.Plan));
            if (anyTotal)
                output.Add(new StudioRowOutDto(StudioRowKind.Total, 0, Visible(ShowAsTotals(grand, grand, grand)), null, "Total", false));
        }

        // Numbers run 1, 2, 3… across detail rows only, skipping headers and subtotals; the
        // row-number column is first in _out and never hidden, so it sits at visible index 0.
        if (_def.Options.ShowRowNumbers)
        {
            var n = 0;
            for (var i = 0; i < output.Count; i++)
                if (output[i].Kind == StudioRowKind.Detail)
                    ((object?[])output[i].Cells)[0] = (decimal)++n;
        }

        // Only visible columns are described. The width is the column's own setting, or else 0.5
        // for row numbers, 2 for text and 1 for anything else; group columns also report their
        // date bucket.
        var columns = _out.Where(c => !c.Hidden).Select(c => new StudioColumnOutDto(
                    Key: c.Key,
                    CaptionKey: c.IsRowNumber ? "RptCol.RowNo" : CaptionKey(c.Plan),
                    CaptionText: c.IsRowNumber ? null! : CaptionText(c.Plan),
                    Prefix: c.Prefix,
                    Kind: c.Kind,
                    Decimals: c.Decimals,
                    Width: c.Plan?.Def.Width ?? (c.IsRowNumber ? 0.5 : c.Kind == StudioFieldKind.Text ? 2 : 1),
                    Total: c.Plan is not null && Totalled(c.Plan),
                    ShowAs: c.Plan?.Def.ShowAs ?? StudioShowAs.Normal,
                    Bucket: c.Plan is { GroupLevel: >= 0 } p ? _def.Groups[p.GroupLevel].Bucket : StudioDateBucket.None))
                .ToList();

        // The counts returned are the input row count and the number of leaves kept after
        // truncation.
        return new StudioResultDto(columns, output, sourceRows.Count, sorted.Count, truncated, from, to, warnings);
    }

    // ---------------------------------------------------------------- columns

    private static bool ShowAsTotalled(StudioShowAs s) => s is StudioShowAs.Normal or StudioShowAs.PercentOfTotal or StudioShowAs.PercentOfParent;

    /// <summary>
    /// A column is totalled only when it is a measure with Total on, shows Normal or a percent, and
    /// is a summary calculation or uses Sum, Average, Count, CountDistinct or Ratio; Min, Max,
    /// First and Last never total.
    /// </summary>
    private static bool Totalled(ColumnPlan p) => !p.IsDimension && p.Def.Total && ShowAsTotalled(p.Def.ShowAs)
        && (p.SummaryExpr is not null || p.Aggregate is StudioAggregate.Sum or StudioAggregate.Average or StudioAggregate.Count or StudioAggregate.CountDistinct or StudioAggregate.Ratio);

    /// <summary>
    /// A calculation column's caption key comes from its calculation key, and any other column's
    /// from its field name.
    /// </summary>
    private string CaptionKey(ColumnPlan? p)
        => p?.Calc is not null ? $"RptCol.{p.Calc.Key}" : $"RptCol.{p?.Field}";

    /// <summary>
    /// An explicit column caption wins; otherwise a calculation uses its caption or, failing that,
    /// its key; a plain field with no caption returns null so the caption key is used.
    /// </summary>
    private string? CaptionText(ColumnPlan? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Def.Caption)) return p?.Calc is null ? null : (!string.IsNullOrWhiteSpace(p.Calc.Caption) ? p.Calc.Caption : p.Calc.Key);
        return p.Def.Caption;
    }

    /// <summary>
    /// Drops hidden columns by position, so the array passed in must line up with _out.
    /// </summary>
    private object?[] Visible(object?[] cells) => cells.Where((_, i) => !_out[i].Hidden).ToArray();

    /// <summary>
    /// Columns, in order. A grouped report's own group columns come first, in their own
    /// order, even when the saved list does not mention them.
    /// </summary>
    private void BuildPlans()
    {
        var plans = new List<ColumnPlan>();

        // Each defined column becomes one plan, in the saved order.
        foreach (var col in _def.Columns)
        {
            _source.Fields.TryGetValue(col.Field, out var field);
            // The kind comes from the source field, then from the calculation, and otherwise
            // defaults to Text.
            var calc = _def.Calculations.FirstOrDefault(c => string.Equals(c.Key, col.Field, StringComparison.OrdinalIgnoreCase));
            var kind = field?.Dto.Kind ?? calc?.Kind ?? StudioFieldKind.Text;

            StudioAggregate agg;
            StudioExpression? summaryExpr = null;

            // A summary calculation column is evaluated directly by Measure; its SummaryExpr alone
            // keeps it from counting as a dimension.
            if (calc is { Stage: StudioCalcStage.Summary })
            {
                summaryExpr = _summaryCalcs[calc.Key].Expr;
                agg = StudioAggregate.Sum; // ignored - summary expressions are evaluated directly
            }
            else
            {
                // Aggregate precedence is the column's own choice, then the field's default, then
                // Sum for numeric kinds, and finally None; None makes the column a dimension.
                agg = col.Aggregate ?? field?.Dto.DefaultAggregate ?? (IsNumber(kind) ? StudioAggregate.Sum : StudioAggregate.None);
                // A ratio needs numerator and denominator fields, so a field without them falls
                // back to Average.
                if (agg == StudioAggregate.Ratio && field?.RatioNumerator is null) agg = StudioAggregate.Average;
            }

            // Counts are plain numbers, whatever the field they count.
            if (agg is StudioAggregate.Count or StudioAggregate.CountDistinct) kind = StudioFieldKind.Integer;

            // Count and CountDistinct have already forced the kind to Integer, whatever field they
            // count.
            plans.Add(new ColumnPlan { Def = col, Field = col.Field, Kind = kind, Aggregate = agg, SourceField = field, Calc = calc, SummaryExpr = summaryExpr });
        }

        // In summary mode every group field needs a column so that each leaf row can show its
        // group value.
        if (_summary)
        {
            // Group columns lead, in grouping order, and carry the bucket's column type.
            for (var i = _def.Groups.Count - 1; i >= 0; i--)
            {
                // Walking groups from last to first and inserting each at the front leaves them in
                // grouping order: groups [Store, Day] insert Day, then Store, giving Store, Day,
                // and then the defined columns.
                var g = _def.Groups[i];
                // A dimension column already on the same field is given the group level where it
                // stands, rather than being added a second time.
                var existing = plans.FirstOrDefault(p => string.Equals(p.Field, g.Field, StringComparison.OrdinalIgnoreCase) && p.IsDimension);
                if (existing is null)
                {
                    _source.Fields.TryGetValue(g.Field, out var f);
                    // An unlisted group field gets a plan with aggregate None, so it counts as a
                    // dimension.
                    existing = new ColumnPlan { Def = new StudioColumn { Field = g.Field }, Field = g.Field, Kind = f?.Dto.Kind ?? StudioFieldKind.Text, Aggregate = StudioAggregate.None, SourceField = f };
                    plans.Insert(0, existing);
                }
                // A group level of 0 or more tells Cells to show the leaf's bucketed group display
                // instead of a raw row value.
                existing.GroupLevel = i;
                // A bucketed group shows a label rather than the raw date, so its column kind
                // changes: Day stays Date, day-of-week and month-of-year become Category, and
                // other buckets become Text.
                if (g.Bucket != StudioDateBucket.None) existing.Kind = BucketKind(g.Bucket);
            }
        }

        // Plain dimension columns on the pivot field are removed because their values now head the
        // columns; group-level plans on that field stay.
        if (_def.Pivot is { } pivot)
        {
            // The column and its group sit across the row, so they are not rows of their own.
            plans.RemoveAll(p => p.IsDimension && p.GroupLevel < 0 && string.Equals(p.Field, pivot.Field, StringComparison.OrdinalIgnoreCase));
        }

        _plans = plans;
    }

    private static bool IsNumber(StudioFieldKind k) => k is StudioFieldKind.Integer or StudioFieldKind.Currency or StudioFieldKind.Percent or StudioFieldKind.Ratio;

    private static StudioFieldKind BucketKind(StudioDateBucket b) => b switch
    {
        StudioDateBucket.Day => StudioFieldKind.Date,
        StudioDateBucket.DayOfWeek or StudioDateBucket.MonthOfYear => StudioFieldKind.Category,
        _ => StudioFieldKind.Text
    };

    private static int DefaultDecimals(StudioFieldKind k) => k switch
    {
        StudioFieldKind.Currency => 2,
        StudioFieldKind.Percent => 2,
        StudioFieldKind.Ratio => 2,
        _ => 0
    };

    /// <summary>
    /// Percent Show As settings produce percentages and a rank produces whole numbers, whatever the
    /// underlying kind.
    /// </summary>
    private StudioFieldKind OutKind(ColumnPlan p) => p.Def.ShowAs switch
    {
        StudioShowAs.PercentOfTotal or StudioShowAs.PercentOfParent or StudioShowAs.DifferenceFromPreviousPercent => StudioFieldKind.Percent,
        StudioShowAs.RankDescending => StudioFieldKind.Integer,
        _ => p.Kind
    };

    /// <summary>
    /// Output columns. A pivot spreads each measure across one column per value of its column
    /// field, so the same measure can appear more than once.
    /// </summary>
    private void BuildOutColumns()
    {
        var cols = new List<OutColumn>();

        // The row number leads.
        if (_def.Options.ShowRowNumbers)
            cols.Add(new OutColumn { Plan = null, Key = "RowNo", Kind = StudioFieldKind.Integer, Decimals = 0, IsRowNumber = true });

        foreach (var p in _plans)
        {
            var kind = OutKind(p);
            // Decimals come from the column's setting, else 0 for a rank, else 2 for currency,
            // percent and ratio output and 0 for anything else.
            var decimals = p.Def.Decimals ?? (p.Def.ShowAs == StudioShowAs.RankDescending ? 0 : DefaultDecimals(kind));

            // Under a pivot, each measure expands into one column per pivot value, keyed "Field@i"
            // and prefixed with that value's label, e.g. Amount@0..Amount@2 for three values, plus
            // "Field@total" (PivotIndex -2) when row totals are on.
            if (_def.Pivot is not null && !p.IsDimension)
            {
                for (var i = 0; i < _pivotValues.Count; i++)
                    cols.Add(new OutColumn { Plan = p, Key = $"{p.Field}@{i}", Kind = kind, Decimals = decimals, PivotIndex = i, Prefix = Label(_pivotValues[i].Display), Hidden = p.Def.Hidden });

                if (_def.Pivot.RowTotal)
                    cols.Add(new OutColumn { Plan = p, Key = p.Field + "@total", Kind = kind, Decimals = decimals, PivotIndex = -2, Prefix = "Σ", Hidden = p.Def.Hidden });
            }
            else
            {
                // Dimensions, and every column when there is no pivot, stay single with PivotIndex
                // -1.
                cols.Add(new OutColumn { Plan = p, Key = p.Field, Kind = kind, Decimals = decimals, Hidden = p.Def.Hidden });
            }
        }

        // Duplicate keys (a column can collide with a generated pivot key) are uniquified.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keys are counted case-insensitively; the first holder keeps its key and later ones get
        // "#1", "#2"…, e.g. two "Qty" columns become "Qty" and "Qty#1".
        _out = cols.Select(c =>
        {
            var n = seen.GetValueOrDefault(c.Key);
            seen[c.Key] = n + 1;
            return n == 0 ? c : new OutColumn
            {
                Plan = c.Plan,
                Key = c.Key + "#" + n,
                Kind = c.Kind,
                Decimals = c.Decimals,
                PivotIndex = c.PivotIndex,
                Prefix = c.Prefix,
                IsRowNumber = c.IsRowNumber,
                Hidden = c.Hidden
            };
        }).ToList();
    }

    // ---------------------------------------------------------------- leaves

    private List<Leaf> BuildLeaves(List<RowView> rows)
    {
        // In detail mode each filtered row is its own leaf and still carries its group keys for
        // Emit.
        if (!_summary)
            return rows.Select(r => new Leaf { Groups = GroupKeys(r), Rows = [r] }).ToList();

        // Dimension columns that are not group columns also split leaves, so a summary with an
        // extra text column gives one row per group and value.
        var dims = _plans.Where(p => p.IsDimension && p.GroupLevel < 0).ToList();
        var map = new Dictionary<string, Leaf>();
        var order = new List<Leaf>();
        foreach (var r in rows)
        {
            var groups = GroupKeys(r);
            // The composite key uses the group sort keys and then the dimension values, joined by
            // a unit separator; KeyOf's type tags keep values of different types apart.
            var key = string.Join("\u001F", groups.Select(g => KeyOf(g.Sort)).Concat(dims.Select(d => KeyOf(r.Get(d.Field)))));
            // Leaves are kept in the order their first row appears; SortLeaves and Emit reorder
            // them later.
            if (!map.TryGetValue(key, out var leaf))
            {
                leaf = new Leaf { Groups = groups, Rows = [] };
                map[key] = leaf;
                order.Add(leaf);
            }
            leaf.Rows.Add(r);
        }
        return order;
    }

    /// <summary>
    /// Prefixes a type tag so a date, a number and a text that print alike never merge. Text is
    /// upper-cased for case-insensitive grouping, decimals use G29 so 1.0 and 1.00 both give "n1",
    /// and null gives "\0", which CountDistinct skips.
    /// </summary>
    private static string KeyOf(object? v) => v switch
    {
        DateTime d => "d" + d.Ticks,
        decimal m => "n" + m.ToString("G29", CultureInfo.InvariantCulture),
        string s => "s" + s.ToUpperInvariant(),
        null => "\0",
        _ => "o" + StudioExpression.Str(v)
    };

    private static GroupValue Bucket(object? v, StudioDateBucket b)
    {
        // Anything that is not a date, or any group with no bucket, uses the value itself as both
        // the sort key and the display.
        if (b == StudioDateBucket.None || v is not DateTime dt) return new GroupValue(v, v);

        // The sort key is a date or a number so buckets order chronologically, while the display
        // is a label. For example, November falls in the quarter starting October 1 with label
        // "-Q4"; DayOfWeek sorts Monday = 0 through Sunday = 6.
        return b switch
        {
            StudioDateBucket.Day => new GroupValue(dt.Date, dt.Date),
            StudioDateBucket.Week => new GroupValue(dt.Date.AddDays(-(((int)dt.DayOfWeek + 6) % 7)), $"{ISOWeek.GetYear(dt)}-W{ISOWeek.GetWeekOfYear(dt):00}"),
            StudioDateBucket.Month => new GroupValue(new DateTime(dt.Year, dt.Month, 1), dt.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
            StudioDateBucket.Quarter => new GroupValue(new DateTime(dt.Year, ((dt.Month - 1) / 3) * 3 + 1, 1), $"{dt.Year}-Q{(dt.Month - 1) / 3 + 1}"),
            StudioDateBucket.Year => new GroupValue(new DateTime(dt.Year, 1, 1), dt.Year.ToString(CultureInfo.InvariantCulture)),
            StudioDateBucket.Hour => new GroupValue((decimal)dt.Hour, $"{dt.Hour:00}:00"),
            StudioDateBucket.DayOfWeek => new GroupValue((decimal)(((int)dt.DayOfWeek + 6) % 7), dt.DayOfWeek.ToString()),
            StudioDateBucket.MonthOfYear => new GroupValue((decimal)dt.Month, $"Month{dt.Month:00}"),
            _ => new GroupValue(v, v)
        };
    }

    /// <summary>
    /// Formats group headings and pivot prefixes: null gives "-", dates use dd-MMM-yyyy, and
    /// decimals show at most two places, so 2.50 becomes "2.5".
    /// </summary>
    private static string Label(object? v) => v switch
    {
        null => "-",
        DateTime d => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
        decimal m => m.ToString("0.##", CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        _ => StudioExpression.Str(v)
    };

    /// <summary>Whole numbers and doubles are compared and summed as decimals.</summary>
    private static object? Normalize(object? v) => v switch
    {
        int i => (decimal)i,
        long l => (decimal)l,
        double d => (decimal)d,
        _ => v
    };

    // ---------------------------------------------------------------- cells

    private object?[] Cells(List<RowView> rows, GroupValue[]? groups)
    {
        // Builds one cell per output column; the row-number cell stays null here.
        var cells = new object?[_out.Count];
        for (var i = 0; i < _out.Count; i++)
        {
            var oc = _out[i];
            if (oc.IsRowNumber) continue; // filled later, after the whole tree is built
            var p = oc.Plan!;

            if (p.IsDimension)
            {
                // A group column shows the leaf's bucketed display; any other dimension shows its
                // first row's value, or null when the leaf has no rows.
                cells[i] = p.GroupLevel >= 0 && groups is not null
                    ? groups[p.GroupLevel].Display
                    : (rows.Count > 0 ? Normalize(rows[0].Get(p.Field)) : null);
                continue;
            }

            // A pivot slice measures only the rows whose bucketed pivot value equals that slice's
            // sort key; plain and row-total columns measure every row.
            var subset = oc.PivotIndex >= 0
                ? rows.Where(r => Equals(Bucket(r.Get(_def.Pivot!.Field), _def.Pivot.Bucket).Sort, _pivotValues[oc.PivotIndex].Sort)).ToList()
                : rows;
            cells[i] = Measure(p, subset);
        }
        return cells;
    }

    /// <summary>Totals use each column's own aggregate, not a re-sum of its cells.</summary>
    private object?[] TotalCells(List<RowView> rows)
    {
        // Measures the rows as one leaf with no groups, then blanks dimension columns and every
        // column that is not totalled. For example, an Average total is the average of all rows,
        // not a sum of subgroup averages.
        var cells = Cells(rows, null);
        for (var i = 0; i < _out.Count; i++)
        {
            var p = _out[i].Plan;
            if (p is not null && !Totalled(p)) cells[i] = null;
        }
        return cells;
    }

    private object? Measure(ColumnPlan p, List<RowView> rows)
    {
        // A summary calculation sees whole-group measures through SummaryValue; its result is
        // coerced to a number and rounded.
        if (p.SummaryExpr is not null)
        {
            var value = StudioExpression.Num(p.SummaryExpr.Evaluate(k => SummaryValue(k, rows)));
            return Round(value);
        }
        return Aggregate(p.Aggregate, p.Field, rows);
    }

    /// <summary>
    /// Rounds decimals to six places; other values pass through unchanged.
    /// </summary>
    private static object? Round(object? v) => v is decimal d ? Math.Round(d, 6) : v;

    /// <summary>One output column measured over the given rows, pivot split included.</summary>
    private object? MeasureAt(int i, List<RowView> rows)
    {
        // Does the same pivot split as Cells but for a single column; ApplyShowAs uses it when a
        // total cell is null.
        var oc = _out[i];
        var subset = oc.PivotIndex >= 0
            ? rows.Where(r => Equals(Bucket(r.Get(_def.Pivot!.Field), _def.Pivot.Bucket).Sort, _pivotValues[oc.PivotIndex].Sort)).ToList()
            : rows;
        return Measure(oc.Plan!, subset);
    }

    /// <summary>
    /// The value a summary-stage calculation sees for a field. Measures inside a calculation
    /// are taken across the whole group, so [Total Amount] in a margin is the real total and
    /// not the total of the rows that happened to be read first.
    /// </summary>
    private object? SummaryValue(string key, List<RowView> rows, int depth = 0)
    {
        // Calculations that refer to each other (A uses B, B uses A) stop after ten nested levels
        // and see null.
        if (depth > 10) return null;

        // A nested summary calculation is evaluated with the same rows and one more level of
        // depth.
        if (_summaryCalcs.TryGetValue(key, out var calc))
            return calc.Expr.Evaluate(k => SummaryValue(k, rows, depth + 1));

        // A measure column keeps its own aggregate.
        var plan = _plans.FirstOrDefault(p => p.SummaryExpr is null && !p.IsDimension && string.Equals(p.Field, key, StringComparison.OrdinalIgnoreCase));
        // A name shown as a measure column is aggregated exactly as that column is, so a
        // calculation agrees with the visible figure.
        if (plan is not null) return Aggregate(plan.Aggregate, plan.Field, rows);

        // A field that is not shown uses its default aggregate, and a field with none takes the
        // first non-blank value.
        if (_source.Fields.TryGetValue(key, out var f))
            return Aggregate(f.Dto.DefaultAggregate == StudioAggregate.None ? StudioAggregate.First : f.Dto.DefaultAggregate, key, rows);

        // A row calculation is summed across the group.
        return _rowCalcs.ContainsKey(key) ? Aggregate(StudioAggregate.Sum, key, rows) : null;
    }

    private object? Aggregate(StudioAggregate agg, string field, List<RowView> rows)
    {
        switch (agg)
        {
            // Last and First return the last or first non-blank normalized value; None behaves
            // like First, which is how dimensions get a value.
            case StudioAggregate.Last:
            {
                return rows.Select(r => Normalize(r.Get(field))).LastOrDefault(v => v is not null);
            }
            case StudioAggregate.None:
            case StudioAggregate.First:
            {
                return rows.Select(r => Normalize(r.Get(field))).FirstOrDefault(v => v is not null);
            }
            // Count counts every row, blank or not.
            case StudioAggregate.Count:
                return (decimal)rows.Count;
            // Distinct values are compared through KeyOf, so text case is ignored and nulls do not
            // count.
            case StudioAggregate.CountDistinct:
                return (decimal)rows.Select(r => KeyOf(Normalize(r.Get(field)))).Where(k => k != "\0").Distinct().Count();
            // Non-numeric values are skipped. Rows with no numeric value at all give null, but an
            // empty row list gives 0; for example 5, "x", 3 sums to 8.
            case StudioAggregate.Sum:
            {
                decimal sum = 0;
                bool any = false;
                foreach (var r in rows)
                {
                    var n = StudioExpression.Num(r.Get(field));
                    if (n.HasValue) { sum += n.Value; any = true; }
                }
                return any || rows.Count == 0 ? sum : null;
            }
            // Averages only the numeric values, so 10, blank, 20 gives 15, and no numeric values
            // gives null.
            case StudioAggregate.Average:
            {
                decimal sum = 0;
                int count = 0;
                foreach (var r in rows)
                {
                    var n = StudioExpression.Num(r.Get(field));
                    if (n.HasValue) { sum += n.Value; count++; }
                }
                return count == 0 ? null : Math.Round(sum / count, 6);
            }
            // Min and Max drop blanks and order with StudioExpression.Compare; no values gives
            // null.
            case StudioAggregate.Min:
            {
                var vals = rows.Select(r => Normalize(r.Get(field))).Where(v => v is not null).OrderBy(v => v, Comparer<object?>.Create(StudioExpression.Compare));
                return vals.FirstOrDefault();
            }
            case StudioAggregate.Max:
            {
                var vals = rows.Select(r => Normalize(r.Get(field))).Where(v => v is not null).OrderByDescending(v => v, Comparer<object?>.Create(StudioExpression.Compare));
                return vals.FirstOrDefault();
            }
            // Sums numerator and denominator first and divides once, so the result is weighted:
            // rows (10/100) and (30/100) at scale s give 40*s/200, not the average of the row
            // ratios. Missing parts count as 0, and a zero denominator gives null.
            case StudioAggregate.Ratio:
            {
                var f = _source.Fields[field];
                decimal num = 0, den = 0;
                foreach (var r in rows)
                {
                    num += StudioExpression.Num(r.Get(f.RatioNumerator!)) ?? 0;
                    den += StudioExpression.Num(r.Get(f.RatioDenominator!)) ?? 0;
                }
                return den == 0 ? null : Math.Round(num * f.RatioScale / den, 6);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves a field or calculation name for Having and sorting against a finished leaf.
    /// </summary>
    private object? CellByKey(object?[] cells, string key, List<RowView> rows)
    {
        // A pivoted group's own total comes first, not the number spread across it.
        var i = _out.FindIndex(c => c.Plan is not null && string.Equals(c.Plan.Field, key, StringComparison.OrdinalIgnoreCase) && c.PivotIndex is -1 or -2);
        // With no plain or row-total column, the first column on that field is used, e.g. the
        // first pivot slice.
        if (i < 0) i = _out.FindIndex(c => c.Plan is not null && string.Equals(c.Plan.Field, key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) return cells[i];

        // A group row does not carry the measures, so summary-stage conditions are taken
        // across the whole group.
        if (_summary) return SummaryValue(key, rows);
        // In detail mode a name that is not shown reads the raw value from the leaf's single row.
        return rows.Count > 0 ? rows[0].Get(key) : null;
    }

    /// <summary>
    /// Only numeric measure columns are checked, using the output kind, so percent and rank columns
    /// count too.
    /// </summary>
    private bool IsZeroRow(object?[] cells)
    {
        var measured = false;
        for (var i = 0; i < _out.Count; i++)
        {
            var oc = _out[i];
            if (oc.Plan is null || oc.Plan.IsDimension || !IsNumber(oc.Kind)) continue;
            measured = true;
            if (StudioExpression.Num(cells[i]) is { } n && n != 0) return false;
        }
        // A row is zero when every checked cell is blank or 0; with no numeric measures nothing is
        // hidden.
        return measured;
    }

    /// <summary>AND/OR over conditions and nested groups.</summary>
    private static bool Matches(StudioConditionGroup g, Func<string, object?> get)
    {
        // An empty group passes every row or leaf.
        if (g.IsEmpty) return true;
        // Conditions with a blank field and empty subgroups are skipped, not evaluated.
        IEnumerable<bool> results = g.Conditions.Where(c => !string.IsNullOrWhiteSpace(c.Field)).Select(c => Test(c.Operator, get(c.Field), c.Value, c.Value2, c.Values))
                                   .Concat(g.Groups.Where(s => !s.IsEmpty).Select(s => Matches(s, get)));
        // If everything was skipped, Or gives false because Any is empty, while And gives true
        // because All is vacuously true.
        return g.Logic == StudioLogic.Or ? results.Any(x => x) : results.All(x => x);
    }

    /// <summary>
    /// Tests one value against an operator, using the text form for string operators and a typed
    /// comparison for ordered ones.
    /// </summary>
    internal static bool Test(StudioOperator op, object? value, string? a, string? b, IReadOnlyCollection<string>? list)
    {
        // The text operators below compare case-insensitively in the current culture.
        var text = StudioExpression.Str(value);

        switch (op)
        {
            // Blank and boolean operators do not use the condition text at all.
            case StudioOperator.IsEmpty: return value is null || text.Length == 0;
            case StudioOperator.IsNotBlank: return value is not null && text.Length > 0;
            case StudioOperator.IsTrue: return StudioExpression.Truthy(value);
            case StudioOperator.IsFalse: return !StudioExpression.Truthy(value);
            case StudioOperator.Contains: return text.Contains(a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
            case StudioOperator.DoesNotContain: return !text.Contains(a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
            case StudioOperator.StartsWith: return text.StartsWith(a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
            case StudioOperator.EndsWith: return text.EndsWith(a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
            // A list entry matches either after parsing to the value's type (date, number, bool)
            // or as plain text; a null list matches nothing.
            case StudioOperator.InList: return (list ?? Array.Empty<string>()).Any(x => StudioExpression.Compare(value, Parse(x, value)) == 0 || string.Equals(x, text, StringComparison.CurrentCultureIgnoreCase));
            case StudioOperator.NotInList: return !(list ?? Array.Empty<string>()).Any(x => StudioExpression.Compare(value, Parse(x, value)) == 0 || string.Equals(x, text, StringComparison.CurrentCultureIgnoreCase));
        }

        // A blank value fails every ordered comparison.
        if (value is null)
        {
            // A blank only passes a "not equal" against a real value.
            return op == StudioOperator.NotEqual && !string.IsNullOrEmpty(a);
        }

        // The condition text is parsed to the value's type before comparing, e.g. "100" against a
        // decimal becomes 100m.
        var decFrom = Parse(a, value);
        var cmp = StudioExpression.Compare(value, decFrom);
        // Equal and NotEqual on strings compare text; Between is inclusive at both ends,
        // NotBetween is strictly outside, and any other operator passes.
        return op switch
        {
            StudioOperator.Equal => value is string
                ? string.Equals(text, a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase)
                : StudioExpression.Compare(value, decFrom) == 0,
            StudioOperator.NotEqual => value is string
                ? !string.Equals(text, a ?? string.Empty, StringComparison.CurrentCultureIgnoreCase)
                : StudioExpression.Compare(value, decFrom) != 0,
            StudioOperator.GreaterThan => cmp > 0,
            StudioOperator.GreaterOrEqual => cmp >= 0,
            StudioOperator.LessThan => cmp < 0,
            StudioOperator.LessOrEqual => cmp <= 0,
            StudioOperator.Between => cmp >= 0 && StudioExpression.Compare(value, Parse(b, value)) <= 0,
            StudioOperator.NotBetween => cmp < 0 || StudioExpression.Compare(value, Parse(b, value)) > 0,
            _ => true
        };
    }

    internal static object? Parse(string? s, object? like)
    {
        // Converts condition text to the type of a sample value; null stays null and surrounding
        // spaces are trimmed.
        if (s is null) return null;
        s = s.Trim();
        if (like is DateTime)
        {
            // Spaces are removed so "today - 7" and "today-7" both mean seven days before today;
            // "today" with an unreadable rest means today itself.
            var low = s.ToLowerInvariant().Replace(" ", "");
            if (low.StartsWith("today", StringComparison.Ordinal))
            {
                var rest = low[5..];
                return rest.Length == 0 || !int.TryParse(rest, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var d)
                    ? DateTime.Today
                    : DateTime.Today.AddDays(d);
            }

            // Invariant-culture parsing is tried first, then the current culture; text that is
            // still unreadable comes back as a string.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt
                : DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) ? dt
                : s;
        }
        if (like is bool)
        {
            // Only 1, yes, true and y count as true; any other text means false.
            var t = s.ToLowerInvariant();
            return t == "1" || t == "yes" || t == "true" || t == "y";
        }
        // Numbers parse with the invariant culture and any number style, so "1,234.5" gives
        // 1234.5; text that fails stays a string.
        if (like is decimal or int)
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : s;
        return s;
    }

    // ---------------------------------------------------------------- sort

    private List<Leaf> SortLeaves(List<Leaf> leaves)
    {
        var cmp = Comparer<object?>.Create(StudioExpression.Compare);
        // Sort keys with a blank field are ignored.
        var keys = _def.Sort.Where(s => !string.IsNullOrWhiteSpace(s.Field)).ToList();

        // With no sort keys, detail rows keep their source order, and summary rows order by their
        // non-group dimension columns from left to right; group columns are left to Emit.
        if (keys.Count == 0)
        {
            // Summary rows sort by their own dimension columns.
            if (!_summary) return leaves;
            var dimCols = _out.Select((c, i) => (c, i)).Where(x => x.c.Plan is { IsDimension: true, GroupLevel: < 0 }).Select(x => x.i).ToList();
            IOrderedEnumerable<Leaf>? ordered = null;
            foreach (var i in dimCols) ordered = ordered is null ? leaves.OrderBy(l => l.Cells[i], cmp) : ordered.ThenBy(l => l.Cells[i], cmp);
            return ordered?.ToList() ?? leaves;
        }

        // Keys chain with ThenBy, and the LINQ ordering is stable, so ties keep their earlier
        // order; CellByKey lets the sort use names that are not shown as columns.
        IOrderedEnumerable<Leaf>? result = null;
        foreach (var k in keys)
        {
            object? ValueOf(Leaf l) => CellByKey(l.Cells, k.Field, l.Rows);
            result = result is null
                ? (k.Descending ? leaves.OrderByDescending(ValueOf, cmp) : leaves.OrderBy(ValueOf, cmp))
                : (k.Descending ? result.ThenByDescending(ValueOf, cmp) : result.ThenBy(ValueOf, cmp));
        }
        return result!.ToList();
    }

    // ---------------------------------------------------------------- emit

    private void Emit(List<Leaf> leaves, int level, List<StudioRowOutDto> output, object?[] parentTotals, object?[] grand)
    {
        // In summary mode the innermost group is already the leaf, so recursion stops one level
        // early: groups [Store, Day] give Store headers with one row per day, whereas detail mode
        // adds Day headers over single rows.
        var groupCount = _summary ? _def.Groups.Count - 1 : _def.Groups.Count;

        if (level >= groupCount)
        {
            // At the innermost level the leaves become detail rows.
            var shown = leaves;
            // Per-group Top N keeps the first leaves of each block, in the order SortLeaves gave
            // them.
            if (_def.TopN is > 0 && _def.TopNPerGroup && _def.Groups.Count > 0)
                shown = shown.Take(_def.TopN.Value).ToList();

            // Show As runs per block, so percents of parent and running totals restart under each
            // parent.
            ApplyShowAs(shown, parentTotals, grand);

            foreach (var leaf in shown)
            {
                ApplyHighlights(leaf);
                var cells = leaf.Cells;
                // The outer group columns are already named by their heading rows.
                if (_summary && groupCount > 0 && !_def.Options.CompactGroups)
                {
                    cells = (object?[])cells.Clone();
                    for (var i = 0; i < _out.Count; i++)
                    {
                        var p = _out[i].Plan;
                        if (p is not null && p.GroupLevel >= 0 && p.GroupLevel < groupCount)
                            cells[i] = null;
                    }
                }

                // Styles are filtered by the same hidden mask as the cells so the two stay
                // aligned.
                output.Add(new StudioRowOutDto(StudioRowKind.Detail, level, Visible(cells), leaf.Styles?.Where((_, i) => !_out[i].Hidden).ToArray(), null, false));
            }
            return;
        }

        var group = _def.Groups[level];
        var cmpGrp = Comparer<object>.Create(StudioExpression.Compare);
        // Leaves are grouped by their sort key at this level; GroupBy keeps the sorted order of
        // leaves within each group, and each group gathers all its rows for totals.
        var grouped = leaves.GroupBy(l => KeyOf(l.Groups[level].Sort))
                            .Select(grp => (Value: grp.First().Groups[level], Leaves: grp.ToList(), Rows: grp.SelectMany(l => l.Rows).ToList()))
                            .ToList();

        // Groups can be ranked by a measure taken over each group's rows through SummaryValue.
        if (!string.IsNullOrWhiteSpace(group.OrderByColumn))
        {
            // Groups can be ranked by a measure instead of their own value.
            var tagged = grouped.Select(x => (x.Value, x.Leaves, x.Rows, SummaryValue(group.OrderByColumn!, x.Rows))).ToList();
            grouped = (group.Descending
                ? tagged.OrderByDescending(x => x.Item4, cmpGrp)
                : tagged.OrderBy(x => x.Item4, cmpGrp))
                .Select(x => (x.Value, x.Leaves, x.Rows))
                .ToList();
        }
        else
        {
            // Otherwise groups order by their bucketed sort value, e.g. dates chronologically.
            grouped = (group.Descending
                ? grouped.OrderByDescending(g => g.Value.Sort, cmpGrp)
                : grouped.OrderBy(g => g.Value.Sort, cmpGrp))
                .ToList();
        }

        // A page break is never placed before the first group.
        var first = true;
        foreach (var g in grouped)
        {
            // This group's totals become the parent totals for everything nested below it.
            var totals = TotalCells(g.Rows);
            var label = Label(g.Value.Display);

            // Header rows carry empty cells sized to the visible columns, with the label
            // alongside.
            if (!_def.Options.CompactGroups)
                output.Add(new StudioRowOutDto(StudioRowKind.GroupHeader, level, new object?[_out.Count(c => !c.Hidden)], null, label, group.PageBreak && !first));

            Emit(g.Leaves, level + 1, output, totals, grand);

            // The subtotal follows its children; its percents use this group's totals against the
            // enclosing parent's totals and the grand totals.
            if (group.Subtotals)
            {
                var shown = ShowAsTotals(totals, parentTotals, grand);
                output.Add(new StudioRowOutDto(StudioRowKind.Subtotal, level, Visible(shown), null, label, false));
            }

            first = false;
        }
    }

    /// <summary>New totals from the Show As setting, measured against a parent's totals.</summary>
    private object?[] ShowAsTotals(object?[] totals, object?[] parent, object?[] grand)
    {
        // Works on a copy; dimension cells keep their values and the Show As rules replace the
        // measure cells.
        var cells = (object?[])totals.Clone();
        for (var i = 0; i < _out.Count; i++)
        {
            var p = _out[i].Plan;
            if (p is null || p.IsDimension) continue;
            cells[i] = p.Def.ShowAs switch
            {
                StudioShowAs.Normal => totals[i],
                StudioShowAs.PercentOfTotal => Share(totals[i], grand[i]),
                StudioShowAs.PercentOfParent => Share(totals[i], parent[i]),
                _ => null // running figures, ranks and differences have no total
            };
        }
        return cells;
    }

    private static object? Share(object? part, object? whole)
    {
        // Gives a percentage to four places, e.g. 25 of 200 gives 12.5; a non-numeric part or
        // whole, or a zero whole, gives null.
        if (StudioExpression.Num(part) is not { } p || StudioExpression.Num(whole) is not { } w || w == 0) return null;
        return Math.Round(p * 100 / w, 4);
    }

    /// <summary>Running totals and ranks run down the leaves of one parent, in column order.</summary>
    private void ApplyShowAs(List<Leaf> block, object?[] groupTotals, object?[] grand)
    {
        // Each measure column with a Show As other than Normal is rewritten down the block, in
        // column order.
        for (var i = 0; i < _out.Count; i++)
        {
            var p = _out[i].Plan;
            if (p is null || p.IsDimension || p.Def.ShowAs == StudioShowAs.Normal) continue;

            // With no group or grand total, as for a column whose total is off, the block's rows and
            // the report's rows are measured directly.
            var own = groupTotals[i] ?? MeasureAt(i, block.SelectMany(l => l.Rows).ToList());
            var whole = grand[i] ?? MeasureAt(i, _grandRows);
            // Original figures are captured before any cell is overwritten, so differences and
            // ranks use the raw values.
            var values = block.Select(l => StudioExpression.Num(l.Cells[i])).ToList();

            switch (p.Def.ShowAs)
            {
                case StudioShowAs.PercentOfTotal:
                    for (var r = 0; r < block.Count; r++) block[r].Cells[i] = Share(values[r], whole);
                    break;
                case StudioShowAs.PercentOfParent:
                    for (var r = 0; r < block.Count; r++) block[r].Cells[i] = Share(values[r], own);
                    break;
                // Blanks add 0 but still receive the running figure: 5, blank, 3 gives 5, 5, 8.
                case StudioShowAs.RunningTotal:
                    decimal running = 0;
                    for (var r = 0; r < block.Count; r++) { running += values[r] ?? 0; block[r].Cells[i] = running; }
                    break;
                // Ranks run highest first and blanks get no rank; the stable ordering breaks ties
                // by position, so 7, 9, 7 ranks as 2, 1, 3.
                case StudioShowAs.RankDescending:
                    var ranks = values.Select((v, r) => (V: v, R: r)).OrderByDescending(x => x.V ?? decimal.MinValue).ToList();
                    var n = 0;
                    foreach (var x in ranks)
                    {
                        block[x.R].Cells[i] = x.V is null ? null : (decimal)++n;
                    }
                    break;
                // How each figure compares with the one before it.
                case StudioShowAs.DifferenceFromPrevious:
                // The first row has no previous value. Going from 100 to 80 gives -20 or -20%; the
                // percent divides by the absolute previous value, so -50 to -25 gives 50, and a
                // previous 0 gives null.
                case StudioShowAs.DifferenceFromPreviousPercent:
                    for (var r = 0; r < block.Count; r++)
                    {
                        var previous = r == 0 ? null : values[r - 1];
                        block[r].Cells[i] = values[r] is not { } now || previous is not { } before ? null
                            : p.Def.ShowAs == StudioShowAs.DifferenceFromPrevious
                                ? now - before
                                : before == 0 ? null : Math.Round((now - before) * 100 / Math.Abs(before), 4);
                    }
                    break;
            }
        }
    }

    private void ApplyHighlights(Leaf leaf)
    {
        // Highlights are checked in order against each leaf's finished cells.
        if (_def.Highlights.Count == 0) return;
        foreach (var h in _def.Highlights)
        {
            // The first output column whose field or key matches the highlight's column is used.
            var idx = _out.FindIndex(c => c.Plan is not null && string.Equals(c.Plan.Field, h.Column, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(c.Key, h.Column, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) continue;
            // If that column is a pivot slice or a row total, every output column of the same plan
            // is tested, so each slice is highlighted on its own value.
            var targets = _out[idx].PivotIndex == -1
                ? new[] { idx }
                : _out.Select((c, n) => (c, n)).Where(x => x.c.Plan == _out[idx].Plan).Select(x => x.n).ToArray();
            foreach (var i in targets)
            {
                if (!Test(h.Operator, leaf.Cells[i], h.Value, h.Value2, null)) continue;
                // The style array is created only when some highlight first matches.
                leaf.Styles ??= new StudioHighlightStyle?[_out.Count];
                if (h.WholeRow)
                {
                    // A whole-row style fills only cells still unstyled, so earlier whole-row
                    // highlights win, whereas a single-cell style overwrites.
                    for (var w = 0; w < _out.Count; w++) leaf.Styles[w] ??= h.Style;
                }
                else
                {
                    leaf.Styles[i] = h.Style;
                }
            }
        }
    }

    /// <summary>
    /// Computes one bucketed value per group level, in grouping order.
    /// </summary>
    private GroupValue[] GroupKeys(RowView r) => _def.Groups.Select(g => Bucket(r.Get(g.Field), g.Bucket)).ToArray();

    // ---------------------------------------------------------------- types

    /// <summary>One source row; row calculations are computed once and kept.</summary>
    private sealed class RowView
    {
        private readonly object _row;
        private readonly StudioEngine _e;
        private Dictionary<string, object?>? _calc;

        public RowView(object row, StudioEngine e)
        {
            _row = row;
            _e = e;
        }

        /// <summary>
        /// Source fields are read fresh on every call, while row calculations are computed once per
        /// row and cached.
        /// </summary>
        public object? Get(string key)
        {
            if (_e._source.Fields.TryGetValue(key, out var field))
                return field.Get(_row);

            if (_e._rowCalcs.TryGetValue(key, out var expr))
            {
                _calc ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (_calc.TryGetValue(key, out var cached)) return cached;

                // A calculation that refers back to itself sees a blank.
                _calc[key] = null;
                // Get itself is the resolver, so nested row calculations are cached on the same
                // row too.
                var value = Normalize(expr.Evaluate(Get));
                _calc[key] = value;
                return value;
            }

            // Summary calculations and unknown names read as blank at row level.
            return null;
        }
    }

    private sealed class ColumnPlan
    {
        public required StudioColumn Def { get; init; }
        public required string Field { get; init; }
        public required StudioFieldKind Kind { get; set; }
        public required StudioAggregate Aggregate { get; set; }
        public StudioField? SourceField { get; init; }
        public StudioCalculation? Calc { get; init; }
        public StudioExpression? SummaryExpr { get; init; }

        /// <summary>
        /// A plan with no aggregate and no summary expression is a dimension: it shows a value
        /// rather than a measure.
        /// </summary>
        public bool IsDimension => Aggregate == StudioAggregate.None && SummaryExpr is null;

        /// <summary>
        /// -1 means the plan is not a group column; 0 or more is its index into the definition's
        /// groups.
        /// </summary>
        public int GroupLevel { get; set; } = -1;
    }

    private sealed class OutColumn
    {
        public required ColumnPlan? Plan { get; init; }
        public required string Key { get; init; }
        public required StudioFieldKind Kind { get; init; }
        public required int Decimals { get; init; }
        public string? Prefix { get; init; }
        public bool IsRowNumber { get; init; }
        public bool Hidden { get; init; }
        /// <summary>
        /// -1 for an ordinary column, -2 for a pivot row total, and 0 or more as an index into the
        /// pivot values.
        /// </summary>
        public int PivotIndex { get; init; } = -1;
    }

    /// <summary>
    /// Sort drives ordering and grouping keys; Display feeds labels and group-column cells.
    /// </summary>
    private readonly record struct GroupValue(object? Sort, object? Display);

    /// <summary>
    /// One output row before emission: its group values, the rows it measures, its cells, and its
    /// per-column highlight styles.
    /// </summary>
    private sealed class Leaf
    {
        public required GroupValue[] Groups { get; init; }
        public required List<RowView> Rows { get; init; }
        public StudioHighlightStyle?[]? Styles { get; set; }
        /// <summary>
        /// Empty until Run fills it from Cells after the leaves are built.
        /// </summary>
        public object?[] Cells { get; set; } = Array.Empty<object?>();
    }
}
