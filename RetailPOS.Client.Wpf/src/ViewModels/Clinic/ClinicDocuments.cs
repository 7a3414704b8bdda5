using System.IO;
using System.Windows.Media.Imaging;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views.Printing;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>The shared preview+print plumbing behind the Clinic business documents
/// (OPD token, prescription, admission form, doctor voucher): bill language → template
/// code, the shop header, word maps with key fallback, and page rendering through
/// the standard A4 preview window.</summary>
public static class ClinicDocuments
{
    /// <summary>Current bill language → template code.</summary>
    public static string Language(LocalizationService? loc) => loc?.CurrentLanguage switch
    {
        AppLanguage.Urdu => "ur",
        AppLanguage.Arabic => "ar",
        _ => "en",
    };

    /// <summary>Translation map for a set of keys; a key with no translation maps to blank, so the
    /// server prints its own English word.</summary>
    public static Dictionary<string, string> Words(LocalizationService? loc, string prefix,
        IEnumerable<string> keys) =>
        keys.ToDictionary(k => k,
            k => loc?["UI." + prefix + k] is { } w && w != "UI." + prefix + k ? w : string.Empty);

    /// <summary>Issuing shop details from the print service; empty details when they
    /// cannot be fetched.</summary>
    public static async Task<BillShopDto> ShopAsync(IA4InvoicePrintService? print)
    {
        // Any failure, not just a missing service, falls back to blank details.
        try
        {
            if (print != null)
                return await print.GetBillShopAsync();
        }
        catch { /* empty details still print the document */ }
        // All text fields are empty and the last field is null.
        return new BillShopDto("", "", "", "", "", "", "", "", "", "", null);
    }

    public static BitmapSource PngToBitmap(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Frozen bitmaps are immutable and can be used from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Opens the standard preview+print window modally with a clinic
    /// document's pages.</summary>
    public static Task ShowPages(IReadOnlyList<byte[]> pages, string title, string fileName)
    {
        var win = new A4PreviewWindow(pages.Select(PngToBitmap).ToList(), title, fileName)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // ShowDialog blocks until the window closes, so the completed task is returned only after
        // the preview ends.
        win.ShowDialog();
        return Task.CompletedTask;
    }
}
