/*
 * Copies the current and new PIN from two PIN boxes into the view model on every change. Clears
 * both boxes when the view model raises PinSaved.
 */
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PumpDashboardView : UserControl
{
    public PumpDashboardView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PumpDashboardViewModel vm)
                vm.PinSaved += (_, _) =>
                {
                    CurrentPinBox.Clear();
                    NewPinBox.Clear();
                };
        };
    }

    /// <summary>
    /// Password isn't bound, so each change is copied here by hand; with no dashboard view model
    /// attached, the value is dropped.
    /// </summary>
    private void CurrentPin_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PumpDashboardViewModel vm) vm.CurrentPin = CurrentPinBox.Password;
    }

    private void NewPin_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PumpDashboardViewModel vm) vm.NewPin = NewPinBox.Password;
    }
}
