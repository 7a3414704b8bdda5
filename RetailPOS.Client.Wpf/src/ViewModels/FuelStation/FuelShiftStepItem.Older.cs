/*
 * Pairs a fuel shift wizard step with its display title, both fixed once constructed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>One step of the fuel shift wizard.</summary>
public partial class FuelShiftStepItem : ObservableObject
{
    /// <summary>
    /// The generated IsCurrent property raises change notifications, so the current step can be
    /// switched after construction.
    /// </summary>
    [ObservableProperty] private bool isCurrent;

    public FuelShiftStepItem(FuelShiftWizardStep step, string title)
    {
        Step = step;
        Title = title;
    }

    public FuelShiftWizardStep Step { get; }

    public string Title { get; }
}
