using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The editor open for one panel of the sales layout. It names the panel and its items; Reload
/// re-announces everything after the layout changed under it (use, undo, reset).
/// </summary>
public sealed partial class PanelEditorViewModel : ObservableObject
{
    public PanelEditorViewModel(string key, SalesLayoutViewModel host)
    {
        Key = key;
        Host = host;
    }

    public string Key { get; }
    public SalesLayoutViewModel Host { get; }
    public SalesPanelInfo? Panel => SalesPanels.All.FirstOrDefault(p => p.Key == Key);
    public IReadOnlyList<SalesItemInfo> Items => SalesItems.All.Where(i => i.Panel == Key).ToList();

    /// <summary>Rereads the panel from the layout: every bound value is raised again.</summary>
    public void Reload() => OnPropertyChanged(string.Empty);
}
