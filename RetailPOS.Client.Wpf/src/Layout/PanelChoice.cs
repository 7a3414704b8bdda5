using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>One selectable thing (a panel or an item) on the Layout screen.</summary>
public sealed partial class PanelChoice : ObservableObject
{
    public PanelChoice(string key, string locKey)
    {
        Key = key;
        LocKey = locKey;
    }

    public string Key { get; }

    /// <summary>Resource key of the friendly name shown in the Layout screen.</summary>
    public string LocKey { get; }

    /// <summary>
    /// The toolkit generates the IsChanged property from this field and raises change notifications
    /// whenever its value changes.
    /// </summary>
    [ObservableProperty]
    private bool isChanged;
}
