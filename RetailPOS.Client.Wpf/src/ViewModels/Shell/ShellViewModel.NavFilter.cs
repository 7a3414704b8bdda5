using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class ShellViewModel
{
    /// <summary>
    /// The nav tree the signed-in user may see: an item whose key names a permission module is
    /// kept only when that module may be viewed, children are filtered the same way, and a group
    /// left with no children and no screen of its own is dropped.
    /// </summary>
    private List<NavItem> FilterByPermission(List<NavItem> items)
    {
        var visible = new List<NavItem>();
        foreach (var item in items)
        {
            if (Enum.TryParse<PermissionModule>(item.Key, out var module) && !_permissions.CanView(module))
                continue;

            if (item.Children is null)
            {
                visible.Add(item);
                continue;
            }

            var children = FilterByPermission(item.Children);
            if (children.Count == 0 && item.ViewModelFactory is null) continue;
            visible.Add(children.Count == item.Children.Count
                ? item
                : new NavItem(item.Title, item.Icon, item.ViewModelFactory, children, item.Key));
        }
        return visible;
    }
}
