/*
 * Remembers the product form's last chosen category, brand, unit and tax rate ids in a JSON file
 * under the machine-wide application data folder, tagged with a key for the database they belong
 * to. LoadFor hands the values back only when that key matches the caller's key, so ids from one
 * database are never offered for another, and CurrentDatabaseKey builds the key from the stored
 * connection settings. Load and Save swallow failures, falling back to Empty or doing nothing.
 */
using RetailPOS.Infrastructure.Persistence;
using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

public sealed record ProductFormDefaults(int? CategoryId, int? BrandId,
    int? BaseUnitId, int? SalesUnitId, int? PurchaseUnitId, int? TaxRateId,
    string? Database = null)
{
    public static readonly ProductFormDefaults Empty =
        new(null, null, null, null, null, null);

    public static string CurrentDatabaseKey()
    {
        try
        {
            var s = DatabaseConnectionSettingsStore.Load();
            if (s is null) return string.Empty;
            // Trimming and uppercasing make keys equal despite case or spacing, e.g. SQLite path "
            // c:\data\pos.db" gives "sqlite:C:\DATA\POS.DB", and server "srv" with database "Shop"
            // gives "sql:SRV/SHOP".
            return s.Provider == DatabaseProvider.Sqlite
                ? $"sqlite:{(s.SqlitePath ?? string.Empty).Trim().ToUpperInvariant()}"
                : $"sql:{(s.ServerName ?? string.Empty).Trim().ToUpperInvariant()}/{(s.DatabaseName ?? string.Empty).Trim().ToUpperInvariant()}";
        }
        catch { return string.Empty; }
    }

    public static ProductFormDefaults LoadFor(string databaseKey)
    {
        var d = Load();
        // A file saved with no Database value is null here, which never equals any key, even an
        // empty one, so Empty comes back.
        return string.Equals(d.Database, databaseKey, StringComparison.Ordinal)
            ? d : Empty;
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuadeLia", "product-form-defaults.json");

    public static ProductFormDefaults Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return Empty;
            return JsonSerializer.Deserialize<ProductFormDefaults>(
                File.ReadAllText(FilePath)) ?? Empty;
        }
        catch { return Empty; }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
