/*
 * Holds one navigation node: a title, a key, an icon, an optional factory that returns an object,
 * and optional child nodes that form a tree. Expansion and selection are observable properties, so
 * bound views update when either changes; every node starts expanded.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class NavItem : ObservableObject
{
    [ObservableProperty]
    private bool isExpanded = true;
    [ObservableProperty]
    private bool isSelected;

    // Key defaults to Title when none is given.
    public string Title { get; }
    public string Key { get; }
    public string Icon { get; }
    public Func<object>? ViewModelFactory { get; }
    public List<NavItem>? Children { get; }

    public NavItem(string title, string icon, Func<object>? viewModelFactory = null,
                   List<NavItem>? children = null, string? key = null)
    {
        Title = title;
        Key = key ?? title;
        Icon = icon;
        ViewModelFactory = viewModelFactory;
        Children = children;
    }
}
