/*
 * Immutable record rows holding display-ready strings for checks, servers, devices and terminals,
 * with WPF brushes for colouring check marks and terminal status.
 */
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

public sealed record CheckRow(string Title, string Detail, string? Hint, string Mark, Brush Brush)
{
    /// <summary>
    /// Null, empty or whitespace-only hints all give false, so only a hint with visible text
    /// counts.
    /// </summary>
    public bool HasHint => !string.IsNullOrWhiteSpace(Hint);
}
public sealed record ServerRow(string MachineName, string Ip, int Port, string Instance,
    string Database, string ShopName, string AppVersion, string DeviceId);
public sealed record DeviceRow(string Ip, string HostName, string Mac, string Role,
    string Detail, string DeviceId, string LastSeen);
public sealed record TerminalRow(int Id, string Name, string MachineName, string Status,
    string LastSeen, string AppVersion, string Ip, string Latency, bool HasOpenShift, Brush StatusBrush);
