/*
 * One optional module row: only IsEnabled raises change notifications, the other values are fixed
 * at creation, and IsComingSoon is simply the inverse of IsAvailable.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class OptionalModuleRowViewModel : ObservableObject
{
    public string ModuleCode { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool IsAvailable { get; init; }
    [ObservableProperty] private bool isEnabled;
    public bool IsComingSoon => !IsAvailable;
}
