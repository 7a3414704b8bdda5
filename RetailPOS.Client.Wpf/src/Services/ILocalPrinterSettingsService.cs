/*
 * Reads and saves printer assignments, and lists the installed printer names as strings.
 */
using System.Collections.Generic;

namespace RetailPOS.Client.Wpf.Services;

public interface ILocalPrinterSettingsService
{
    PrinterAssignments GetAssignments();
    void SaveAssignments(PrinterAssignments assignments);
    List<string> GetInstalledPrinterNames();
}
