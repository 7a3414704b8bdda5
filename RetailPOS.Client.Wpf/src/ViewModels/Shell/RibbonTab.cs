/*
 * Describes one ribbon tab: a fixed title, key, glyph and source NavItem, plus an IsActive flag
 * that raises change notifications when toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class RibbonTab : ObservableObject
{
    [ObservableProperty]
    private bool isActive;

    public RibbonTab(string title, string key, string glyph, NavItem source)
    {
        Title = title;
        Key = key;
        Glyph = glyph;
        Source = source;
    }

    public string Title { get; }
    public string Key { get; }
    public string Glyph { get; }
    public NavItem Source { get; }
}
