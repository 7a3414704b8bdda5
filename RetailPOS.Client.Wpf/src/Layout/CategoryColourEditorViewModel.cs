using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>One item group, with the colour its tiles are tinted with on the simple
/// till.</summary>
public sealed class CategoryColourEditorViewModel : ObservableObject
{
    private readonly SalesLayoutViewModel _host;

    public CategoryColourEditorViewModel(string name, SalesLayoutViewModel host)
    {
        Name = name;
        _host = host;
    }

    public string Name { get; }

    /// <summary>The stored colour, or empty while none is stored for the group.</summary>
    public string Color
    {
        // Empty while no colour is stored for the group.
        get => _host.Current.Simple.CategoryColors.TryGetValue(Name, out var colour) ? colour : "";
        set
        {
            // A value that cannot be read removes the stored colour, so the group goes back to its
            // default tint.
            _host.Edit("CategoryColour." + Name, () =>
            {
                if (LayoutColors.TryNormalize(value, out var colour) && colour is not null)
                    _host.Current.Simple.CategoryColors[Name] = colour;
                else
                    _host.Current.Simple.CategoryColors.Remove(Name);
            });

            // Every property is raised again, so Color shows the normalised value and the samples
            // are redrawn.
            Reload();
        }
    }

    /// <summary>The colour a tile of this group would be tinted with, as the till shows it.</summary>
    public Brush Sample => CategoryPalette.BrushOf(CategoryPalette.For(_host.Current.Simple, Name));

    /// <summary>The colour readable on it, which the sample's name is shown in.</summary>
    public Brush SampleText => CategoryPalette.BrushOf(CategoryPalette.TextOn(CategoryPalette.For(_host.Current.Simple, Name)));

    /// <summary>Raise a change for every property, so the sample is drawn again.</summary>
    public void Reload() => OnPropertyChanged(string.Empty);
}
