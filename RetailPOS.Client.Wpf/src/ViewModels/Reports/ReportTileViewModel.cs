namespace RetailPOS.Client.Wpf.ViewModels.Reports;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>One tile on the Reports Hub — a named, friendly entry point to a screen that already exists.</summary>
public class ReportTileViewModel : ObservableObject
{
    /// <summary>
    /// Title and Description are both searched by the Hub filter, and Title is also the heading the
    /// shell shows when the tile opens.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>Called on the UI thread when the tile is opened — kept lazy so the Hub loads instantly.</summary>
    public Func<object> CreateViewModel { get; init; } = () => new object();
}

/// <summary>A titled group of tiles — one per domain (Sales, Inventory, Accounting, ...).</summary>
public class ReportCategoryViewModel : ObservableObject
{
    public string Title { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    /// <summary>
    /// Tiles is get-only, so callers fill it by adding after construction instead of assigning a
    /// list.
    /// </summary>
    public ObservableCollection<ReportTileViewModel> Tiles { get; } = [];
}
