// Plain stand-in for the FastReport engine (not served): registered data sources, totals and the report dictionary.
using System.Collections;
using System.Data;
using System.Reflection;

namespace FastReport.Data
{
    /// <summary>A named table of rows that bands print and [Name.Column] expressions read.</summary>
    public abstract class DataSourceBase : Base
    {
        /// <summary>Only enabled sources are printed by data bands.</summary>
        public bool Enabled { get; set; }
        public string Alias { get => Name; set => Name = value; }
        /// <summary>The rows, in order; each is handed back to <see cref="GetValue"/>.</summary>
        internal abstract IReadOnlyList<object> Rows { get; }
        internal abstract object? GetValue(object row, string column);
    }

    /// <summary>A DataTable registered with the report.</summary>
    public class TableDataSource : DataSourceBase
    {
        public TableDataSource(DataTable table) { Table = table; Name = table.TableName; }
        public DataTable Table { get; }
        internal override IReadOnlyList<object> Rows => Table.Rows.Cast<object>().ToList();
        internal override object? GetValue(object row, string column)
        {
            var r = (DataRow)row;
            return r.Table.Columns.Contains(column) ? r[column] : null;
        }
    }

    /// <summary>A list of objects registered with the report; columns are their public properties.</summary>
    public class BusinessObjectDataSource : DataSourceBase
    {
        private readonly IEnumerable _items;
        public BusinessObjectDataSource(IEnumerable items, string name) { _items = items; Name = name; }
        internal override IReadOnlyList<object> Rows => _items.Cast<object>().ToList();
        internal override object? GetValue(object row, string column) =>
            row.GetType().GetProperty(column, BindingFlags.Public | BindingFlags.Instance)?.GetValue(row);
    }

    public enum TotalType { Sum, Min, Max, Avg, Count }

    /// <summary>A running aggregate of an expression over the rows its evaluator band prints.</summary>
    public class Total : Base
    {
        public TotalType TotalType { get; set; }
        public string Expression { get; set; } = "";
        public BandBase? Evaluator { get; set; }
        public BandBase? PrintOn { get; set; }
        /// <summary>When on, the value starts again after each time it is printed.</summary>
        public bool ResetAfterPrint { get; set; } = true;

        private decimal _sum, _min, _max;
        private int _count;

        internal void Reset() { _sum = _min = _max = 0; _count = 0; }

        internal void Add(object? value)
        {
            if (TotalType == TotalType.Count) { _count++; return; }
            if (value is null or DBNull) return;
            decimal v;
            try { v = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return; }
            _min = _count == 0 ? v : Math.Min(_min, v);
            _max = _count == 0 ? v : Math.Max(_max, v);
            _sum += v;
            _count++;
        }

        internal decimal Value => TotalType switch
        {
            TotalType.Sum => _sum,
            TotalType.Min => _min,
            TotalType.Max => _max,
            TotalType.Avg => _count == 0 ? 0 : _sum / _count,
            _ => _count,
        };
    }

    public class TotalCollection : List<Total>
    {
        public Total? FindByName(string name) => Find(t => t.Name == name);
    }

    /// <summary>The report's registered data and totals.</summary>
    public class Dictionary
    {
        public TotalCollection Totals { get; } = new();
        public List<DataSourceBase> DataSources { get; } = new();

        public DataSourceBase? FindDataSource(string name) =>
            DataSources.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
