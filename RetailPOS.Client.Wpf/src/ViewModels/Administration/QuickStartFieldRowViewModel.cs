/*
 * Holds one field's code, group, title and description, which are fixed once the object is
 * initialized, plus an IsOptional flag that the view can change and observe.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class QuickStartFieldRowViewModel : ObservableObject
{
    public string Code { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    [ObservableProperty]
    private bool isOptional;
}
