using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>A panel offered by the layout editor. <c>Key</c> is the store key; the panel's name
/// comes from the translation catalogue.</summary>
public sealed partial class PanelChoice(string key, string locKey) : ObservableObject
{
    public string Key { get; } = key;
    public string LocKey { get; } = locKey;          // catalogue key of the panel's name, e.g. "UI.Layout.Panel.Totals"
    /// <summary>
    /// Set by the layout editor; nothing in this class clears it, so whoever reads it after a save
    /// must reset it.
    /// </summary>
    [ObservableProperty] private bool isChanged;
}
