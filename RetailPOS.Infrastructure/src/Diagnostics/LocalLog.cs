using System.Text;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Infrastructure.Diagnostics;

/// <summary>
/// Plain-text log of what happens to the local database (migrations, backups, upgrades), one file
/// per category and day under the shared data folder. Each line starts with its timestamp, so the
/// health check can find today's failures. Writing never throws.
/// </summary>
public static class LocalLog
{
    private static readonly object Gate = new();

    public static string LogDirectory => Path.Combine(AppBrand.CommonDataFolder, "logs");

    public static void Write(string category, string message, Exception? ex = null)
    {
        try
        {
            var now = DateTime.Now;
            var line = new StringBuilder()
                .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(category).Append("] ")
                .Append(message);
            if (ex is not null) line.Append(" - ").Append(ex);
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"{category}-{now:yyyyMMdd}.log"),
                    line.AppendLine().ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // A log that cannot be written must not stop the database work it describes.
        }
    }
}
