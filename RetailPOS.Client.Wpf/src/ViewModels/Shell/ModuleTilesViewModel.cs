/*
 * Holds a titled set of navigation tile groups and passes a clicked tile's NavItem to the open
 * callback the caller supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class ModuleTilesViewModel : ObservableObject
{
    private readonly Action<NavItem> _open;

    public ModuleTilesViewModel(string title, IReadOnlyList<NavTileGroup> groups, Action<NavItem> open)
    {
        Title = title;
        Groups = groups;
        _open = open;
    }

    public string Title { get; }
    public IReadOnlyList<NavTileGroup> Groups { get; }
    public bool IsSearchResults { get; set; }
    /// <summary>
    /// All returns true for an empty list, so having no groups also counts as empty.
    /// </summary>
    public bool IsEmpty => Groups.All(g => g.Tiles.Count == 0);

    [RelayCommand]
    private void Open(NavTile tile) => _open(tile.Item);
}
