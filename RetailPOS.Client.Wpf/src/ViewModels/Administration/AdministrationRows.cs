using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>A unit preset offered by the product-unit settings: Name is what ApplyPresetAsync sends.</summary>
public sealed record UnitPresetRow(string Name, string Title, string Text);

/// <summary>One edit and delete rule: whether the area is locked and after how many days.</summary>
public partial class EditRuleRowViewModel : ObservableObject
{
    public string Code { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private int days;
}
