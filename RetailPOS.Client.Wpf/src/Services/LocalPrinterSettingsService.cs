using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// A device's receipt / invoice / kitchen printer routing (the optional
/// <see cref="StickerPrinterName"/> plus its offsets belong to the product-code
/// sticker printer). The property names are the local file's schema — renaming
/// one silently drops that device's saved assignments on upgrade.
/// </summary>
public record PrinterAssignments(
    string? ReceiptPrinterName,
    string? InvoicePrinterName,
    string? KitchenPrinterName,
    string? StickerPrinterName = null,
    double StickerOffsetXMm = 0,
    double StickerOffsetYMm = 0);

/// <summary>
/// Per-machine printer routing, stored as JSON in machine-wide ProgramData.
/// </summary>
public class LocalPrinterSettingsService : ILocalPrinterSettingsService
{
    private readonly string _filePath;

    public LocalPrinterSettingsService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "printer-settings.json");
    }

    public PrinterAssignments GetAssignments()
    {
        if (!File.Exists(_filePath))
        {
            // No file yet: no printers assigned, no sticker printer, offsets 0.
            return new PrinterAssignments(null, null, null);
        }
        
        try
        {
            // A file without the sticker fields loads them as null and 0 from the record's
            // parameter defaults.
            return JsonSerializer.Deserialize<PrinterAssignments>(File.ReadAllText(_filePath))
                ?? new PrinterAssignments(null, null, null);
        }
        catch
        {
            // A corrupt file reads as unassigned but stays on disk until the next save replaces
            // it.
            return new PrinterAssignments(null, null, null);
        }
    }

    public void SaveAssignments(PrinterAssignments assignments)
    {
        var json = JsonSerializer.Serialize(assignments);
        // Unlike the backup folder, write failures propagate to the caller.
        File.WriteAllText(_filePath, json);
    }

    public List<string> GetInstalledPrinterNames()
    {
        var list = new List<string>();
        // A snapshot of installed printer names at call time; printers added later need another
        // call.
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            list.Add(printer);
        }
        return list;
    }
}
