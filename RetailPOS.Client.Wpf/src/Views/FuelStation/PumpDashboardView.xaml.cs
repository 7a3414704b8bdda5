/*
 * Code-behind for the pump dashboard that copies each PIN box's password into the view model
 * whenever it changes. It also empties both boxes whenever that view model raises PinSaved.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PumpDashboardView : UserControl
{
    public PumpDashboardView()
    {
        InitializeComponent();

        // PasswordBox can't be bound: when the viewmodel raises PinSaved, clear the boxes.
        DataContextChanged += (_, e) =>
        {
            // A handler is attached only when the new DataContext is a PumpDashboardViewModel; any
            // other value is ignored.
            if (e.NewValue is PumpDashboardViewModel vm)
                vm.PinSaved += (_, _) => { CurrentPinBox.Clear(); NewPinBox.Clear(); };
        };
    }

    private void CurrentPin_Changed(object sender, RoutedEventArgs e)
    {
        // If the DataContext is not the dashboard view model, typing changes nothing.
        if (DataContext is PumpDashboardViewModel vm) vm.CurrentPin = CurrentPinBox.Password;
    }

    private void NewPin_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is PumpDashboardViewModel vm) vm.NewPin = NewPinBox.Password;
    }
}
